using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EPO.Framework.Net;
using EPO.Framework.Messaging.Encryption;
using EPO.Framework.Objects;

namespace EPO.Framework.Messaging
{
	public delegate void MessageServiceLocated (MessageServicesLocator locator, string device, string connectionString);

	/// <summary>Where a locator asks for message services: a UDP port, a multicast group and the key of the datagrams.</summary>
	[ShortTypeName ("MessageServicesLocatorSettings")]
	public class MessageServicesLocatorSettings
	{
		public MessageServicesLocatorSettings ()
		{
			EncryptionKeyAsBytes = Configuration.DefaultEncryptionKey;
		}

		public MessageServicesLocatorSettings (int port)
			: this ()
		{
			Port = port;
		}

		[Field]
		public int Port { get; set; }

		[Field]
		public IPAddress MulticastAddress { get; set; }

		public byte[] EncryptionKeyAsBytes { get; set; }

		[Field]
		public string EncryptionKey
		{
			get { return Configuration.KeyToString (EncryptionKeyAsBytes); }
			set { EncryptionKeyAsBytes = Configuration.StringToKey (value); }
		}

		public override string ToString ()
		{
			return string.Format ("udp port {0} group {1}", Port, MulticastAddress);
		}
	}

	/// <summary>
	/// Finds message services by UDP: SendRequest sends the request of UdpServicePublisher (the 16 bytes of
	/// ServiceGuid) to the settings' MulticastAddress and port, encrypted by Configuration.GetEncryptor(key,
	/// LocatorIV) unless the key is the un-encrypted one; a multicast group is sent to through every local IPv4
	/// address, any other address (e.g. the broadcast 127.255.255.255) once. Each answer
	/// "&lt;guid&gt;\n&lt;device&gt;\n&lt;protocol&gt;:&lt;port&gt;|..." raises ServiceLocated(device,
	/// "&lt;protocol&gt;://&lt;answering address&gt;:&lt;port&gt;") per item.
	/// </summary>
	public class MessageServicesLocator : IDisposable
	{
		public static readonly Guid ServiceGuid = new Guid ("5b0c7f52-64b8-4a4e-9d1c-2f3a6a1e7472");
		public static readonly IPAddress DefaultMulticastAddress = IPAddress.Parse ("239.255.74.72");

		public static byte[] LocatorIV
		{
			get { return EPO.Framework.Settings.Encryption.Configuration.CreateIV ("MessageServicesLocator"); }
		}

		private readonly MessageServicesLocatorSettings settings;
		private readonly UdpClient udp = new UdpClient (new IPEndPoint (IPAddress.Any, 0));
		private volatile bool disposed;

		public MessageServicesLocator (MessageServicesLocatorSettings settings)
		{
			this.settings = settings;
			udp.EnableBroadcast = true;
			Thread t = new Thread (ReceiveLoop);
			t.IsBackground = true;
			t.Start ();
		}

		public event MessageServiceLocated ServiceLocated;

		private byte[] Crypt (byte[] data, bool encrypt)
		{
			SymmetricAlgorithm enc = Configuration.GetEncryptor (settings.EncryptionKeyAsBytes, LocatorIV);
			if (enc == null)
				return data;
			using (ICryptoTransform t = encrypt ? enc.CreateEncryptor () : enc.CreateDecryptor ())
				return t.TransformFinalBlock (data, 0, data.Length);
		}

		public void SendRequest ()
		{
			byte[] request = Crypt (ServiceGuid.ToByteArray (), true);
			IPEndPoint to = new IPEndPoint (settings.MulticastAddress ?? DefaultMulticastAddress, settings.Port);
			if (!LocalIPAddress.IsMulticast (to.Address))
			{
				udp.Send (request, request.Length, to);
				return;
			}
			foreach (IPAddress local in LocalIPAddress.IPv4)
			{
				udp.Client.SetSocketOption (SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes ());
				udp.Send (request, request.Length, to);
			}
		}

		private void ReceiveLoop ()
		{
			while (!disposed)
			{
				try
				{
					IPEndPoint from = null;
					byte[] data = udp.Receive (ref from);
					string[] answer = Encoding.UTF8.GetString (Crypt (data, false)).Split ('\n');
					if (answer.Length != 3 || answer[0] != ServiceGuid.ToString ())
						continue;
					foreach (string item in answer[2].Split (new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] pp = item.Split (':');
						OnServiceLocated (answer[1], pp[0] + "://" + from.Address + ":" + pp[pp.Length - 1]);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		protected void OnServiceLocated (string device, string connectionString)
		{
			MessageServiceLocated h = ServiceLocated;
			if (h != null)
				h (this, device, connectionString);
		}

		public virtual void Dispose ()
		{
			disposed = true;
			udp.Close ();
		}
	}
}
