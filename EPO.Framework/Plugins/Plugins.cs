using System;

namespace EPO.Framework.Plugins
{
	[Flags]
	public enum PluginLocations
	{
		Local = 1,
		Global = 2,
		Remote = 4,
		ServerGlobal = 8,
		ServerUser = 16,
	}

	/// <summary>The handle of a registered plug-in.</summary>
	public sealed class PluginEntry
	{
		internal PluginEntry (PluginLocations location, object plugin)
		{
			Location = location;
			Plugin = plugin;
		}

		public PluginLocations Location { get; private set; }

		public object Plugin { get; private set; }
	}

	/// <summary>Selects the plug-ins registered at a location.</summary>
	public class PluginLocatorByLocation
	{
		public PluginLocatorByLocation (PluginLocations locations, bool flag)
		{
			Locations = locations;
		}

		public PluginLocations Locations { get; private set; }
	}

	public interface IPluginFactory
	{
		void StartLoad ();
		void FinishedLoading ();
		void StartUnload ();
		void FinishedUnload ();
	}
}
