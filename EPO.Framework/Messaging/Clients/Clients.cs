using System;
using EPO.Framework.Extensions;

namespace EPO.Framework.Messaging.Clients
{
	/// <summary>A connection to a message service.</summary>
	public interface IClient : IDisposable
	{
		bool ThreadSafe { get; }
		bool CloseDetected { get; }
		bool AllowClose { get; }
		string LocalSource { get; }
		string RemoteSource { get; }
		void Send (Message message);
		void SendMultiple (Message[] messages, ref int numberSent, bool[] haveSent);
		void Store (Message message, string postBoxName);
		void StoreMultiple (Message[] messages, string postBoxName, ref int numberStored, bool[] haveStored);
		/// <summary>The next message of the post box; null when it is empty.</summary>
		Message ExtractMessage (string postBoxName);
		void Flush (string postBoxName);
		PostBoxListResult[] ListPostBoxes ();
		ServerInfo GetInfo ();
		void RegisterResolve (string resolveName, string postBoxName);
		string GetDebugOutputAsHtml (int level);
		bool IsConnected ();
		bool BeginWatchPostBox (string postBoxName, IClientPostBoxWatcher watcher);
		void EndWatchPostBox (string postBoxName, IClientPostBoxWatcher watcher);
		bool BeginWatchSettingsManagers (IClientSettingsManagersWatcher watcher);
		void EndWatchSettingsManagers (IClientSettingsManagersWatcher watcher);
		bool BeginWatchNetworkAvailability (IClientNetworkAvailabilityWatcher watcher);
		void EndWatchNetworkAvailability (IClientNetworkAvailabilityWatcher watcher);
		bool RegisterExtensionCommands (int commandNumber, int commandMask, IExtensionCommandHandler commandHandler);
	}

	public interface IClientPostBoxWatcher
	{
		void PostBoxHasMessages (IClient client, string postBoxName);
	}

	public interface IClientSettingsManagersWatcher
	{
		void WeHaveNewSettingsManagers (string settingsManagersKey);
	}

	public interface IClientNetworkAvailabilityWatcher
	{
		void WeHaveNewAvailabilityInfo (ServerRouteInfo[] available, ServerRouteInfo[] unavailable);
		void Shutdown (Exception reason);
	}

	/// <summary>A client that can tell the service about the connecting device and its routes.</summary>
	public interface ICanInformServer
	{
		bool Supported { get; }
		void WeAreConnected (string device);
		void UpdateRouteInformation (ServerRouteInfo[] available, ServerRouteInfo[] unavailable);
	}

	/// <summary>A plug-in that gives clients for some connection strings.</summary>
	public interface IMessagingClientProviderPlugin
	{
		/// <summary>Null when the connection string is not this provider's.</summary>
		IClient ConnectTo (string connectionString, byte[] encryptionKey);
	}

	public static class ClientProviders
	{
		/// <summary>
		/// A client from the first provider plug-in that takes the connection string, else the binary TCP client,
		/// connected (throws when the service cannot be reached).
		/// </summary>
		public static IClient ConnectTo (string connectionString, byte[] encryptionKey)
		{
			foreach (IMessagingClientProviderPlugin p in EPOApp.FindPlugins (typeof (IMessagingClientProviderPlugin)))
			{
				IClient c = p.ConnectTo (connectionString, encryptionKey);
				if (c != null)
					return c;
			}
			MessageManager m = new MessageManager (connectionString ?? MessageManager.DefaultConnectionString, encryptionKey);
			m.Open ();
			return m;
		}
	}

	public class PostBoxListResult
	{
		public PostBoxListResult (string name, int count)
		{
			Name = name;
			Count = count;
		}

		public string Name { get; private set; }

		public int Count { get; private set; }
	}

	public enum ServerNotificationType
	{
		SettingsManagerKey = 1,
		NetworkAvailability = 2,
	}

	/// <summary>A route and when its availability was published.</summary>
	[Serializable]
	public class ServerRouteInfo : IComparable
	{
		private Guid routeId;
		private DateTime publishedAtUtc;

		public ServerRouteInfo (Guid routeId, DateTime publishedAtUtc)
		{
			this.routeId = routeId;
			this.publishedAtUtc = publishedAtUtc;
		}

		public Guid RouteId
		{
			get { return routeId; }
		}

		public DateTime PublishedAtUtc
		{
			get { return publishedAtUtc; }
		}

		public int CompareTo (object obj)
		{
			ServerRouteInfo o = (ServerRouteInfo) obj;
			int c = routeId.CompareTo (o.routeId);
			return c != 0 ? c : publishedAtUtc.CompareTo (o.publishedAtUtc);
		}

		public override bool Equals (object obj)
		{
			ServerRouteInfo o = obj as ServerRouteInfo;
			return o != null && o.routeId == routeId && o.publishedAtUtc == publishedAtUtc;
		}

		public override int GetHashCode ()
		{
			return routeId.GetHashCode () ^ publishedAtUtc.GetHashCode ();
		}

		public override string ToString ()
		{
			return string.Format ("{0}@{1:u}", routeId, publishedAtUtc);
		}
	}

	/// <summary>What a message service tells about itself (XML root "ServerInfo").</summary>
	public class ServerInfo
	{
		public string DeviceName;
		public string Version;
		public bool SettingsManagerKnown;
		public string SettingsManagersKey;
		public ServerRouteInfo[] AvailableRoutes;
		public ServerRouteInfo[] UnavailableRoutes;
		public string[] ReachableDevices;
		public string[] ReachableByDevices;
		public string QuerySource;
		public string QueryDestination;
	}
}
