using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EPO.Framework.Objects;

namespace EPO.Framework.Net
{
	/// <summary>A range of IP addresses, "first-last" or one address.</summary>
	[ShortTypeName ("IPRange")]
	public class IPRange
	{
		[Field]
		public IPAddress First;
		[Field]
		public IPAddress Last;

		public IPRange ()
		{
		}

		public IPRange (IPAddress first, IPAddress last)
		{
			First = first;
			Last = last;
		}

		public static IPRange[] Loopbacks
		{
			get
			{
				return new IPRange[] {
					new IPRange (IPAddress.Parse ("127.0.0.0"), IPAddress.Parse ("127.255.255.255")),
					new IPRange (IPAddress.IPv6Loopback, IPAddress.IPv6Loopback),
				};
			}
		}

		private static int Compare (byte[] a, byte[] b)
		{
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return a[i].CompareTo (b[i]);
			return 0;
		}

		public bool Contains (IPAddress address)
		{
			if (address.IsIPv4MappedToIPv6)
				address = address.MapToIPv4 ();
			byte[] a = address.GetAddressBytes ();
			byte[] f = First.GetAddressBytes ();
			byte[] l = (Last ?? First).GetAddressBytes ();
			return a.Length == f.Length && a.Length == l.Length && Compare (a, f) >= 0 && Compare (a, l) <= 0;
		}

		public override bool Equals (object obj)
		{
			IPRange o = obj as IPRange;
			return o != null && object.Equals (o.First, First) && object.Equals (o.Last, Last);
		}

		public override int GetHashCode ()
		{
			return (First == null ? 0 : First.GetHashCode ()) ^ (Last == null ? 0 : Last.GetHashCode ());
		}

		public override string ToString ()
		{
			return First + "-" + Last;
		}
	}

	/// <summary>The host's own addresses.</summary>
	public class LocalIPAddress
	{
		private LocalIPAddress (IPAddress address)
		{
			IPAddress = address;
		}

		public IPAddress IPAddress { get; private set; }

		/// <summary>Raised when the host's addresses change.</summary>
		public static event EventHandler OnChanged
		{
			add { NetworkChange.NetworkAddressChanged += Wrap (value); }
			remove { NetworkChange.NetworkAddressChanged -= Wrap (value); }
		}

		/// <summary>The same target and method, so that a handler made anew for -= matches the one added.</summary>
		private static NetworkAddressChangedEventHandler Wrap (EventHandler h)
		{
			return (NetworkAddressChangedEventHandler) Delegate.CreateDelegate (typeof (NetworkAddressChangedEventHandler), h.Target, h.Method);
		}

		/// <summary>The host's IPv4 addresses.</summary>
		public static IEnumerable<IPAddress> IPv4
		{
			get
			{
				foreach (LocalIPAddress a in All)
					if (a.IPAddress.AddressFamily == AddressFamily.InterNetwork)
						yield return a.IPAddress;
			}
		}

		public static bool IsMulticast (IPAddress address)
		{
			return address != null && address.AddressFamily == AddressFamily.InterNetwork && (address.GetAddressBytes ()[0] & 0xF0) == 0xE0;
		}

		public static IEnumerable<LocalIPAddress> All
		{
			get
			{
				List<LocalIPAddress> l = new List<LocalIPAddress> ();
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces ())
					foreach (UnicastIPAddressInformation ua in ni.GetIPProperties ().UnicastAddresses)
						l.Add (new LocalIPAddress (ua.Address));
				return l;
			}
		}
	}

	/// <summary>Where a UDP service publisher listens: a port and a multicast group.</summary>
	public class UdpServicePublisherSettings
	{
		public UdpServicePublisherSettings ()
		{
		}

		public UdpServicePublisherSettings (int port)
		{
			Port = port;
		}

		[Field]
		public int Port { get; set; }

		[Field]
		public IPAddress MulticastAddress { get; set; }

		public override string ToString ()
		{
			return string.Format ("udp port {0} group {1}", Port, MulticastAddress);
		}
	}

	/// <summary>
	/// Answers service locator requests for one service guid. Datagrams, in their plain form (BeforeSend and
	/// Received of a subclass may encrypt them): request = the 16 bytes of the service guid; answer = UTF-8
	/// "&lt;service guid&gt;\n&lt;device name&gt;\n&lt;Advertise&gt;", sent back to the requester. It listens on the
	/// settings' UDP port (shared with other publishers); a multicast MulticastAddress is joined on every local
	/// IPv4 address (loopback too), any other address (e.g. the broadcast 127.255.255.255) needs no joining.
	/// </summary>
	public class UdpServicePublisher : IDisposable
	{
		private readonly Guid serviceGuid;
		private readonly UdpClient udp = new UdpClient ();
		private IPEndPoint requester;
		private volatile bool disposed;

		public UdpServicePublisher (Guid serviceGuid, UdpServicePublisherSettings settings)
		{
			this.serviceGuid = serviceGuid;
			udp.Client.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			udp.Client.Bind (new IPEndPoint (IPAddress.Any, settings.Port));
			if (LocalIPAddress.IsMulticast (settings.MulticastAddress))
				foreach (IPAddress local in LocalIPAddress.IPv4)
					udp.JoinMulticastGroup (settings.MulticastAddress, local);
			Thread t = new Thread (ReceiveLoop);
			t.IsBackground = true;
			t.Start ();
		}

		public string Advertise { protected get; set; }

		private void ReceiveLoop ()
		{
			while (!disposed)
			{
				try
				{
					byte[] data = udp.Receive (ref requester);
					Received (ref data);
				}
				catch (Exception)
				{
				}
			}
		}

		protected virtual void BeforeSend (ref byte[] data)
		{
		}

		/// <summary>A request arrived; the base answers it when it names this service.</summary>
		protected virtual void Received (ref byte[] data)
		{
			if (data.Length != 16 || new Guid (data) != serviceGuid)
				return;
			byte[] answer = Encoding.UTF8.GetBytes (serviceGuid + "\n" + EPOApp.DeviceName + "\n" + Advertise);
			BeforeSend (ref answer);
			udp.Send (answer, answer.Length, requester);
		}

		public virtual void Dispose ()
		{
			disposed = true;
			udp.Close ();
		}
	}
}
