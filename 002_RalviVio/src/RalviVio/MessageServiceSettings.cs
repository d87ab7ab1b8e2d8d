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

		/// <summary>The key of the connections over a route: the default key.</summary>
		public byte[] GetRouteEncryptionKey (Guid routeId)
		{
			return Configuration.DefaultEncryptionKey;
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
