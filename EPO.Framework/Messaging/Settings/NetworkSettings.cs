using System;
using System.Collections.Generic;
using EPO.Framework.Objects;

namespace EPO.Framework.Messaging.Settings
{
	/// <summary>The network of message services: devices, their destinations and the routes to them.</summary>
	[ShortTypeName ("NetworkSettings")]
	public class NetworkSettings : EPO.Framework.Settings.Settings
	{
		[Field]
		public DeviceEntry[] Devices = new DeviceEntry[0];

		public DeviceEntry FindDevice (string name)
		{
			return FindDevice (name, false);
		}

		/// <summary>The device of that name (any case); with create, a new entry is added when there is none.</summary>
		public DeviceEntry FindDevice (string name, bool create)
		{
			foreach (DeviceEntry d in Devices)
				if (string.Equals (d.Name, name, StringComparison.OrdinalIgnoreCase))
					return d;
			if (!create)
				return null;
			DeviceEntry n = new DeviceEntry (name);
			List<DeviceEntry> l = new List<DeviceEntry> (Devices);
			l.Add (n);
			Devices = l.ToArray ();
			return n;
		}
	}

	[ShortTypeName ("DeviceEntry")]
	public class DeviceEntry
	{
		public DeviceEntry ()
		{
		}

		public DeviceEntry (string name)
		{
			Name = name;
		}

		[Field]
		public string Name;
		[Field]
		public string FullDnsName;
		[Field]
		public DestinationEntry[] Destinations = new DestinationEntry[0];
		/// <summary>Resolve names registered on this device.</summary>
		[Field]
		public GlobalResolveEntry[] InstalledGlobalResolves = new GlobalResolveEntry[0];
		/// <summary>Resolve names that other devices reach through this device.</summary>
		[Field]
		public GlobalResolveEntry[] GlobalResolves = new GlobalResolveEntry[0];

		public string LowerName
		{
			get { return Name == null ? null : Name.ToLowerInvariant (); }
		}

		public DestinationEntry FindDestination (string name)
		{
			return FindDestination (name, false);
		}

		public DestinationEntry FindDestination (string name, bool create)
		{
			foreach (DestinationEntry d in Destinations)
				if (string.Equals (d.Name, name, StringComparison.OrdinalIgnoreCase))
					return d;
			if (!create)
				return null;
			DestinationEntry n = new DestinationEntry (name);
			List<DestinationEntry> l = new List<DestinationEntry> (Destinations);
			l.Add (n);
			Destinations = l.ToArray ();
			return n;
		}
	}

	/// <summary>Another device that a device reaches directly, by one or more routes.</summary>
	[ShortTypeName ("DestinationEntry")]
	public class DestinationEntry
	{
		public DestinationEntry ()
		{
		}

		public DestinationEntry (string name)
		{
			Name = name;
		}

		[Field]
		public string Name;
		[Field]
		public DestinationRouteEntry[] Routes = new DestinationRouteEntry[0];

		public string LowerName
		{
			get { return Name == null ? null : Name.ToLowerInvariant (); }
		}
	}

	[ShortTypeName ("DestinationRouteEntry")]
	public class DestinationRouteEntry
	{
		public DestinationRouteEntry ()
		{
			RouteId = Guid.NewGuid ();
			Enabled = true;
			Cost = 100;
		}

		public DestinationRouteEntry (Transit transit)
			: this ()
		{
			Transit = transit;
		}

		[Field]
		public Guid RouteId;
		[Field]
		public Transit Transit;
		[Field]
		public bool Enabled;
		[Field]
		public int Cost;
	}

	[ShortTypeName ("GlobalResolveEntry")]
	public class GlobalResolveEntry
	{
		public GlobalResolveEntry ()
		{
		}

		public GlobalResolveEntry (string name, string destinationPostBox)
		{
			Name = name;
			DestinationPostBox = destinationPostBox;
		}

		[Field]
		public string Name;
		[Field]
		public string DestinationPostBox;
	}

	/// <summary>Resolve names of this device: each forwards to a route.</summary>
	[ShortTypeName ("ResolveSettings")]
	public class ResolveSettings : EPO.Framework.Settings.Settings
	{
		[Field]
		public ResolveSettingsEntry[] Entries = new ResolveSettingsEntry[0];

		/// <summary>Drops entries without name or route.</summary>
		public void Validate ()
		{
			List<ResolveSettingsEntry> l = new List<ResolveSettingsEntry> ();
			foreach (ResolveSettingsEntry e in Entries ?? new ResolveSettingsEntry[0])
				if (e != null && !string.IsNullOrEmpty (e.ResolveName) && e.Route != null)
					l.Add (e);
			Entries = l.ToArray ();
		}
	}

	[ShortTypeName ("ResolveSettingsEntry")]
	public class ResolveSettingsEntry
	{
		public ResolveSettingsEntry ()
		{
		}

		public ResolveSettingsEntry (string name)
		{
			ResolveName = name;
		}

		[Field]
		public string ResolveName;
		[Field]
		public MessageRoute Route;
	}

	public interface IPlanningHelper
	{
		/// <summary>Sets available (initially the route's Enabled) when more is known about the route.</summary>
		void IsAvailable (string lowerSourceDevice, DestinationRouteEntry route, ref bool available);
	}

	/// <summary>One hop of a planned route: the device reached and the route taken to it.</summary>
	public class PlannedRouteHop
	{
		public string Device;
		public DestinationRouteEntry RouteEntry;
	}

	/// <summary>The hops from the source to the destination; none when they are the same device.</summary>
	public class PlannedRoute
	{
		public PlannedRouteHop[] Route;
	}

	/// <summary>Plans over the devices' routes that are enabled and available: the cheapest path (sum of costs).</summary>
	public class PlanInfo
	{
		private readonly NetworkSettings settings;
		private readonly IPlanningHelper helper;

		public PlanInfo (NetworkSettings settings, IPlanningHelper helper)
		{
			this.settings = settings;
			this.helper = helper;
		}

		private IEnumerable<KeyValuePair<string, DestinationRouteEntry>> Edges (string from)
		{
			DeviceEntry d = settings == null ? null : settings.FindDevice (from);
			if (d == null)
				yield break;
			foreach (DestinationEntry dest in d.Destinations)
			{
				foreach (DestinationRouteEntry r in dest.Routes)
				{
					bool available = r.Enabled;
					if (helper != null)
						helper.IsAvailable (d.LowerName, r, ref available);
					if (available)
						yield return new KeyValuePair<string, DestinationRouteEntry> (dest.Name, r);
				}
			}
		}

		/// <summary>Cheapest hops from source to every device reached (Dijkstra); keys in lower case.</summary>
		private Dictionary<string, PlannedRoute> PlanAll (string source)
		{
			Dictionary<string, long> cost = new Dictionary<string, long> ();
			Dictionary<string, PlannedRoute> plans = new Dictionary<string, PlannedRoute> ();
			Dictionary<string, string> names = new Dictionary<string, string> ();
			string s = source.ToLowerInvariant ();
			cost[s] = 0;
			names[s] = source;
			plans[s] = new PlannedRoute { Route = new PlannedRouteHop[0] };
			HashSet<string> done = new HashSet<string> ();
			while (true)
			{
				string best = null;
				foreach (KeyValuePair<string, long> kv in cost)
					if (!done.Contains (kv.Key) && (best == null || kv.Value < cost[best]))
						best = kv.Key;
				if (best == null)
					break;
				done.Add (best);
				foreach (KeyValuePair<string, DestinationRouteEntry> e in Edges (names[best]))
				{
					string to = e.Key.ToLowerInvariant ();
					long c = cost[best] + Math.Max (0, e.Value.Cost);
					long old;
					if (!done.Contains (to) && (!cost.TryGetValue (to, out old) || c < old))
					{
						cost[to] = c;
						names[to] = e.Key;
						List<PlannedRouteHop> hops = new List<PlannedRouteHop> (plans[best].Route);
						hops.Add (new PlannedRouteHop { Device = e.Key, RouteEntry = e.Value });
						plans[to] = new PlannedRoute { Route = hops.ToArray () };
					}
				}
			}
			return plans;
		}

		/// <summary>Null when there is no path; zero hops when source and destination are the same.</summary>
		public PlannedRoute PlanBestRoute (string source, string destination)
		{
			PlannedRoute r;
			return PlanAll (source).TryGetValue (destination.ToLowerInvariant (), out r) ? r : null;
		}

		public string[] GetReachableDevices (string source)
		{
			List<string> l = new List<string> ();
			foreach (PlannedRoute r in PlanAll (source).Values)
				if (r.Route.Length > 0)
					l.Add (r.Route[r.Route.Length - 1].Device);
			return l.ToArray ();
		}

		public string[] GetReachableByDevices (string device)
		{
			List<string> l = new List<string> ();
			if (settings != null)
				foreach (DeviceEntry d in settings.Devices)
					if (!string.Equals (d.Name, device, StringComparison.OrdinalIgnoreCase) && PlanBestRoute (d.Name, device) != null)
						l.Add (d.Name);
			return l.ToArray ();
		}
	}
}
