using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Reflection;
using EPO.Framework.Log;
using EPO.Framework.Plugins;

namespace EPO.Framework
{
	/// <summary>The application's statics: device name, logging, paths and the plug-in registry.</summary>
	public static partial class EPOApp
	{
		private static string deviceName;
		private static string applicationRootPath;
		private static readonly ArrayList plugins = new ArrayList ();

		/// <summary>This device's name: the appSettings value "DeviceName" if set, else the machine name.</summary>
		public static string DeviceName
		{
			get
			{
				if (deviceName == null)
				{
					string s = ConfigurationManager.AppSettings["DeviceName"];
					deviceName = string.IsNullOrEmpty (s) ? Environment.MachineName : s;
				}
				return deviceName;
			}
			set { deviceName = value; }
		}

		public static string ApplicationRootPath
		{
			get
			{
				if (applicationRootPath == null)
				{
					Assembly a = Assembly.GetEntryAssembly () ?? typeof (EPOApp).Assembly;
					applicationRootPath = Path.GetDirectoryName (Path.GetFullPath (a.Location));
				}
				return applicationRootPath;
			}
			set { applicationRootPath = value; }
		}

		public static string CombinePaths (string first, string second)
		{
			if (string.IsNullOrEmpty (first))
				return second;
			if (string.IsNullOrEmpty (second))
				return first;
			return Path.Combine (first, second);
		}

		/// <summary>Expands environment variables; a relative name is taken from ApplicationRootPath.</summary>
		public static string ExpandFileName (string fileName)
		{
			return CombinePaths (ApplicationRootPath, Environment.ExpandEnvironmentVariables (fileName));
		}

		public static void LogE (string fmt, params object[] args) { Log (LogLevel.Error, fmt, args); }
		public static void LogW (string fmt, params object[] args) { Log (LogLevel.Warning, fmt, args); }
		public static void LogI (string fmt, params object[] args) { Log (LogLevel.Info, fmt, args); }
		public static void LogD (string fmt, params object[] args) { Log (LogLevel.Debug, fmt, args); }

		public static void Log (LogLevel level, string fmt, params object[] args)
		{
			LogHolder.Write (level, null, fmt, args);
		}

		public static PluginEntry RegisterPlugin (object plugin)
		{
			return RegisterPlugin (PluginLocations.Local, plugin);
		}

		public static PluginEntry RegisterPlugin (PluginLocations location, object plugin)
		{
			PluginEntry entry = new PluginEntry (location, plugin);
			lock (plugins)
				plugins.Add (entry);
			return entry;
		}

		public static void UnregisterPlugin (PluginEntry entry)
		{
			lock (plugins)
				plugins.Remove (entry);
		}

		public static object FindPlugin (Type type)
		{
			object[] found = FindPlugins (type);
			return found.Length == 0 ? null : found[0];
		}

		public static T FindPlugin<T> ()
		{
			return (T) FindPlugin (typeof (T));
		}

		public static object[] FindPlugins (Type type)
		{
			return FindPlugins ((PluginLocations) (-1), type);
		}

		/// <summary>All plug-ins registered at the locator's location.</summary>
		public static ICollection FindPlugins (PluginLocatorByLocation locator)
		{
			return FindPlugins (locator.Locations, typeof (object));
		}

		public static object[] FindPlugins (PluginLocations locations, Type type)
		{
			ArrayList found = new ArrayList ();
			lock (plugins)
			{
				foreach (PluginEntry e in plugins)
				{
					if ((e.Location & locations) != 0 && type.IsInstanceOfType (e.Plugin))
						found.Add (e.Plugin);
				}
			}
			return found.ToArray ();
		}
	}
}
