using System;
using EPO.Framework.Messaging.Encryption;
using EPO.Framework.Net;
using EPO.Framework.Objects;

namespace RalviVio
{
	/// <summary>The message service's network-wide settings, kept in the settings store as "RalviVio".</summary>
	[ShortTypeName ("MessageServiceSettings")]
	public class MessageServiceSettings : EPO.Framework.Settings.Settings
	{
		[Field]
		public bool DiscoveryEnabled = true;

		/// <summary>Bytes all post boxes may take; 0 or less = no limit.</summary>
		[Field]
		public long MaximumPostBoxesSize = 0;

		[Field]
		public ExtensionListenerInfo ExtensionListener = new ExtensionListenerInfo ();

		/// <summary>The keys stored for routes (those of discovered services); other routes use the default key.</summary>
		[Field]
		public RouteEncryptionKey[] RouteEncryptionKeys = new RouteEncryptionKey[0];

		/// <summary>The key of the connections over a route: its stored key, else the default key.</summary>
		public byte[] GetRouteEncryptionKey (Guid routeId)
		{
			RouteEncryptionKey routeKey = Array.Find (RouteEncryptionKeys, k => k.RouteId == routeId);
			return routeKey == null ? Configuration.DefaultEncryptionKey : Configuration.StringToKey (routeKey.EncryptionKey);
		}

		public void SetRouteEncryptionKey (Guid routeId, byte[] key)
		{
			RouteEncryptionKey routeKey = Array.Find (RouteEncryptionKeys, k => k.RouteId == routeId);
			if (routeKey == null)
			{
				routeKey = new RouteEncryptionKey ();
				routeKey.RouteId = routeId;
				Array.Resize (ref RouteEncryptionKeys, RouteEncryptionKeys.Length + 1);
				RouteEncryptionKeys[RouteEncryptionKeys.Length - 1] = routeKey;
			}
			routeKey.EncryptionKey = Configuration.KeyToString (key);
		}

		[ShortTypeName ("RouteEncryptionKey")]
		public class RouteEncryptionKey
		{
			[Field]
			public Guid RouteId;
			/// <summary>Written as Configuration.KeyToString: "none", "default" or base64.</summary>
			[Field]
			public string EncryptionKey;
		}

		[ShortTypeName ("ExtensionListenerInfo")]
		public class ExtensionListenerInfo
		{
			[Field]
			public bool Enabled = false;
			[Field]
			public int PortNumber = 7473;
			[Field]
			public IPRange[] AllowIPs = IPRange.Loopbacks;
		}
	}
}
