using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using EPO.Framework.Objects;

namespace EPO.Framework.Settings
{
	/// <summary>Base of the classes kept in the settings store.</summary>
	public class Settings
	{
	}

	public interface IHandleSettingsChange
	{
		void SettingsUpdate (SettingsVersion newSettings);
	}

	/// <summary>One version of a named settings entry; SettingsAsString is null when nothing is stored under the name.</summary>
	public sealed class SettingsVersion
	{
		internal SettingsVersion (string name, string xml)
		{
			Name = name;
			SettingsAsString = xml;
			Key = Guid.NewGuid ();
		}

		public string Name { get; private set; }

		public string SettingsAsString { get; private set; }

		public Guid Key { get; private set; }

		/// <summary>The name of a settings entry shared by all devices.</summary>
		public static string MakeNameGlobal (string name)
		{
			return "Global/" + name;
		}

		public bool IsName (string name)
		{
			return string.Equals (Name, name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The stored object; type null = the stored type. Null when nothing is stored or it is not of that type.</summary>
		public Settings GetSettings (Type type)
		{
			if (SettingsAsString == null)
				return null;
			Settings o = XmlBuilder.BuildFromXmlString (null, SettingsAsString) as Settings;
			return type == null || type.IsInstanceOfType (o) ? o : null;
		}

		public override string ToString ()
		{
			return Name;
		}
	}

	/// <summary>
	/// The settings store: one file per name in the folder EPOApp.ExpandFileName("Settings"), named
	/// Uri.EscapeDataString(name) + ".xml", holding the XmlExporter XML of the settings object (root "settings").
	/// Changes (by UpdateSettings or by editing a file) are found by a check every second and passed to the
	/// change handlers on that check's thread.
	/// </summary>
	public static class SettingsManager
	{
		private static readonly Dictionary<string, SettingsVersion> versions = new Dictionary<string, SettingsVersion> (StringComparer.OrdinalIgnoreCase);
		private static readonly ArrayList handlers = new ArrayList ();
		private static readonly List<SettingsVersion> pending = new List<SettingsVersion> ();
		private static Timer timer;

		private static string GetFileName (string name)
		{
			return Path.Combine (EPOApp.ExpandFileName ("Settings"), Uri.EscapeDataString (name) + ".xml");
		}

		private static string ReadFile (string name)
		{
			string file = GetFileName (name);
			return File.Exists (file) ? File.ReadAllText (file, Encoding.UTF8) : null;
		}

		public static SettingsVersion Get (string name)
		{
			lock (versions)
			{
				SettingsVersion v;
				if (!versions.TryGetValue (name, out v))
				{
					v = new SettingsVersion (name, ReadFile (name));
					versions[name] = v;
				}
				return v;
			}
		}

		public static SettingsVersion UpdateSettings (SettingsVersion oldVersion, object settings, bool flag)
		{
			return UpdateSettings (oldVersion, XmlExporter.ExportToXmlString ("settings", settings), flag);
		}

		public static SettingsVersion UpdateSettings (SettingsVersion oldVersion, string xml, bool flag)
		{
			string file = GetFileName (oldVersion.Name);
			Directory.CreateDirectory (Path.GetDirectoryName (file));
			lock (versions)
			{
				File.WriteAllText (file, xml, Encoding.UTF8);
				SettingsVersion v = new SettingsVersion (oldVersion.Name, xml);
				versions[v.Name] = v;
				pending.Add (v);
				return v;
			}
		}

		public static void AddSettingsChangeHandler (IHandleSettingsChange handler)
		{
			lock (handlers)
			{
				handlers.Add (handler);
				if (timer == null)
					timer = new Timer (Check, null, 1000, 1000);
			}
		}

		public static void RemoveSettingsChangeHandler (IHandleSettingsChange handler)
		{
			lock (handlers)
				handlers.Remove (handler);
		}

		private static int checking;

		private static void Check (object state)
		{
			if (Interlocked.Exchange (ref checking, 1) == 1)
				return;
			try
			{
				List<SettingsVersion> changed = new List<SettingsVersion> ();
				lock (versions)
				{
					changed.AddRange (pending);
					pending.Clear ();
					foreach (string name in new List<string> (versions.Keys))
					{
						string xml;
						try
						{
							xml = ReadFile (name);
						}
						catch (Exception ex)
						{
							EPOApp.LogE ("Settings file of {0} not read: {1}", name, ex.Message);
							continue;
						}
						if (xml != versions[name].SettingsAsString)
						{
							SettingsVersion v = new SettingsVersion (name, xml);
							versions[name] = v;
							changed.Add (v);
						}
					}
				}
				object[] hs;
				lock (handlers)
					hs = handlers.ToArray ();
				foreach (SettingsVersion v in changed)
				{
					foreach (IHandleSettingsChange h in hs)
					{
						try
						{
							h.SettingsUpdate (v);
						}
						catch (Exception ex)
						{
							EPOApp.LogE ("Settings change handler {0} failed: {1}", h, ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				EPOApp.LogE ("Settings check failed: {0}", ex);
			}
			finally
			{
				checking = 0;
			}
		}
	}
}
