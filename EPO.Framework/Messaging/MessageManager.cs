using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using EPO.Framework.Extensions;
using EPO.Framework.Extensions.Communications;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Messaging.Connectors;
using EPO.Framework.Messaging.Encryption;
using EPO.Framework.Objects;

namespace EPO.Framework.Messaging
{
	/// <summary>
	/// The client of a message service over the binary protocol. Connection string "host:port[#sourceport]"
	/// (as TcpIpTransit; sourceport = the local port to connect from); key null = the default key, an empty
	/// key = no encryption (Encryption.Configuration). It connects at the first call, and again at the next
	/// call after the connection closed (watchers and extension commands end with it).
	/// Handshake (the service's side is TCPListener): C: 'b' (0x62), version 8; S: 8 (any other answer: the
	/// version is not supported); C: 0x00, then 1 = encrypted / 0 = clear; encrypted: S: the 16-byte IV. Then
	/// packages as BinaryPackageStream frames them; the requests and their data are BinaryBasedClient's
	/// ([T] = int64 UTC ticks of the sender).
	/// </summary>
	public class MessageManager : IClient, ICanInformServer
	{
		public static string DefaultConnectionString
		{
			get { return "127.0.0.1:7472"; }
		}

		private const byte Version = 8;
		private readonly string connectionString;
		private readonly byte[] encryptionKey;
		private readonly object connectLock = new object ();
		private ClientStream stream;
		private string localSource;
		private string remoteSource;
		private readonly List<KeyValuePair<string, IClientPostBoxWatcher>> postBoxWatchers = new List<KeyValuePair<string, IClientPostBoxWatcher>> ();
		private readonly List<IClientSettingsManagersWatcher> settingsWatchers = new List<IClientSettingsManagersWatcher> ();
		private readonly List<IClientNetworkAvailabilityWatcher> availabilityWatchers = new List<IClientNetworkAvailabilityWatcher> ();
		private readonly List<int[]> extensionMasks = new List<int[]> ();
		private readonly List<IExtensionCommandHandler> extensionHandlers = new List<IExtensionCommandHandler> ();

		public MessageManager (string connectionString, byte[] encryptionKey)
		{
			this.connectionString = connectionString;
			this.encryptionKey = encryptionKey ?? Configuration.DefaultEncryptionKey;
		}

		private ClientStream Connect ()
		{
			lock (connectLock)
			{
				if (stream != null && !stream.IsClosed)
					return stream;
				TcpIpTransit to = TcpIpTransit.CreateFromConnectionString (connectionString);
				TcpClient tcp = to.SourcePort == 0 ? new TcpClient () : new TcpClient (new IPEndPoint (IPAddress.Any, to.SourcePort));
				try
				{
					tcp.Connect (to.Device, to.DestinationPort);
					NetworkStream ns = tcp.GetStream ();
					ns.Write (new byte[] { 0x62, Version }, 0, 2);
					int answer = ns.ReadByte ();
					if (answer != Version)
						throw new NotSupportedException (string.Format ("{0} does not speak binary protocol version {1} (answer {2})", connectionString, Version, answer));
					SymmetricAlgorithm encryption = Configuration.GetEncryptor (encryptionKey, null);
					ns.Write (new byte[] { 0, (byte) (encryption == null ? 0 : 1) }, 0, 2);
					if (encryption != null)
					{
						byte[] iv = new byte[encryption.IV.Length];
						for (int got = 0; got < iv.Length; got++)
						{
							int b = ns.ReadByte ();
							if (b < 0)
								throw new IOException (connectionString + " refused the connection (encryption setting differs?)");
							iv[got] = (byte) b;
						}
						encryption = Configuration.GetEncryptor (encryptionKey, iv);
					}
					localSource = "tcp:" + tcp.Client.LocalEndPoint;
					remoteSource = "tcp:" + tcp.Client.RemoteEndPoint;
					stream = new ClientStream (this, ns, encryption);
					stream.Start ();
					return stream;
				}
				catch
				{
					tcp.Close ();
					throw;
				}
			}
		}

		/// <summary>Connects now (ClientProviders.ConnectTo throws when the service cannot be reached).</summary>
		internal void Open ()
		{
			Connect ();
		}

		private BinaryPackageReader Call (byte type, BinaryPackageWriter data)
		{
			ClientStream s = Connect ();
			using (BinaryPackageStream.WaitForAnswer wfa = s.SendRequest (type, data == null ? new byte[0] : data.GetData ()))
			{
				BinaryPackage answer = wfa.Wait ();
				if (answer == null)
					throw new IOException ("The connection to " + connectionString + " closed");
				return new BinaryPackageReader (answer.Data);
			}
		}

		private static BinaryPackageWriter Writer (string first)
		{
			BinaryPackageWriter w = new BinaryPackageWriter ();
			if (first != null)
				w.AddString (first);
			return w;
		}

		private static BinaryPackageWriter WithMessage (BinaryPackageWriter w, Message message)
		{
			string xml = message.MessageAsString;
			w.AddLong (DateTime.UtcNow.Ticks);
			w.AddString (xml);
			return w;
		}

		public bool ThreadSafe { get { return true; } }
		public bool CloseDetected { get { ClientStream s = stream; return s != null && s.IsClosed; } }
		public bool AllowClose { get { return true; } }
		public string LocalSource { get { return localSource; } }
		public string RemoteSource { get { return remoteSource ?? connectionString; } }
		public bool Supported { get { return true; } }

		public void Send (Message message)
		{
			Call (0x01, WithMessage (Writer (null), message));
		}

		public void SendMultiple (Message[] messages, ref int numberSent, bool[] haveSent)
		{
			numberSent = 0;
			for (int i = 0; i < messages.Length; i++)
			{
				Send (messages[i]);
				haveSent[i] = true;
				numberSent++;
			}
		}

		public void Store (Message message, string postBoxName)
		{
			Call (0x02, WithMessage (Writer (postBoxName), message));
		}

		public void StoreMultiple (Message[] messages, string postBoxName, ref int numberStored, bool[] haveStored)
		{
			numberStored = 0;
			for (int i = 0; i < messages.Length; i++)
			{
				Store (messages[i], postBoxName);
				haveStored[i] = true;
				numberStored++;
			}
		}

		public Message ExtractMessage (string postBoxName)
		{
			BinaryPackageReader r = Call (0x03, Writer (postBoxName));
			if (r.IsEmpty)
				return null;
			DateTime sent = new DateTime (r.GetLong ());
			Message m = new Message (r.GetString ());
			m.AdjustTime (sent, DateTime.UtcNow);
			return m;
		}

		public void Flush (string postBoxName)
		{
			Call (0x11, Writer (postBoxName));
		}

		public PostBoxListResult[] ListPostBoxes ()
		{
			BinaryPackageReader r = Call (0x04, null);
			PostBoxListResult[] result = new PostBoxListResult[r.GetInt ()];
			for (int i = 0; i < result.Length; i++)
				result[i] = new PostBoxListResult (r.GetString (), r.GetInt ());
			return result;
		}

		public ServerInfo GetInfo ()
		{
			BinaryPackageReader r = Call (0x06, null);
			r.GetLong ();
			return (ServerInfo) XmlBuilder.BuildFromXmlString (typeof (ServerInfo), r.GetString ());
		}

		public void RegisterResolve (string resolveName, string postBoxName)
		{
			BinaryPackageWriter w = Writer (resolveName);
			w.AddString (postBoxName);
			Call (0x05, w);
		}

		public string GetDebugOutputAsHtml (int level)
		{
			BinaryPackageWriter w = Writer (null);
			w.AddInt (level);
			return Call (0x07, w).GetString ();
		}

		/// <summary>True when the connection is open and answers a keep-alive.</summary>
		public bool IsConnected ()
		{
			if (stream == null || stream.IsClosed)
				return false;
			try
			{
				Call (0x0B, null);
				return true;
			}
			catch (IOException)
			{
				return false;
			}
		}

		public void WeAreConnected (string device)
		{
			Call (0x80, Writer (device));
		}

		public void UpdateRouteInformation (ServerRouteInfo[] available, ServerRouteInfo[] unavailable)
		{
			BinaryPackageWriter w = Writer (null);
			foreach (ServerRouteInfo i in available ?? new ServerRouteInfo[0])
				AddRoute (w, 0x03, i);
			foreach (ServerRouteInfo i in unavailable ?? new ServerRouteInfo[0])
				AddRoute (w, 0x02, i);
			Call (0x0E, w);
		}

		private static void AddRoute (BinaryPackageWriter w, byte kind, ServerRouteInfo i)
		{
			w.AddByte (kind);
			w.AddGuid (i.RouteId);
			w.AddLong (i.PublishedAtUtc.Ticks);
		}

		public bool BeginWatchPostBox (string postBoxName, IClientPostBoxWatcher watcher)
		{
			Call (0x08, Writer (postBoxName));
			lock (postBoxWatchers)
				postBoxWatchers.Add (new KeyValuePair<string, IClientPostBoxWatcher> (postBoxName, watcher));
			return true;
		}

		public void EndWatchPostBox (string postBoxName, IClientPostBoxWatcher watcher)
		{
			lock (postBoxWatchers)
				postBoxWatchers.Remove (new KeyValuePair<string, IClientPostBoxWatcher> (postBoxName, watcher));
			Call (0x09, Writer (postBoxName));
		}

		private bool Subscribe (ServerNotificationType type)
		{
			BinaryPackageWriter w = Writer (null);
			w.AddInt ((int) type);
			return Call (0x81, w).GetByte () != 0;
		}

		public bool BeginWatchSettingsManagers (IClientSettingsManagersWatcher watcher)
		{
			lock (settingsWatchers)
				settingsWatchers.Add (watcher);
			return Subscribe (ServerNotificationType.SettingsManagerKey);
		}

		public void EndWatchSettingsManagers (IClientSettingsManagersWatcher watcher)
		{
			lock (settingsWatchers)
				settingsWatchers.Remove (watcher);
		}

		public bool BeginWatchNetworkAvailability (IClientNetworkAvailabilityWatcher watcher)
		{
			lock (availabilityWatchers)
				availabilityWatchers.Add (watcher);
			return Subscribe (ServerNotificationType.NetworkAvailability);
		}

		public void EndWatchNetworkAvailability (IClientNetworkAvailabilityWatcher watcher)
		{
			lock (availabilityWatchers)
				availabilityWatchers.Remove (watcher);
		}

		/// <summary>
		/// The service forwards extension port requests whose (number &amp; mask) match to the handler. Its
		/// StartHandling runs on the connection's reader thread: it answers there, or later from another thread,
		/// and does not call this client itself.
		/// </summary>
		public bool RegisterExtensionCommands (int commandNumber, int commandMask, IExtensionCommandHandler commandHandler)
		{
			BinaryPackageWriter w = Writer (null);
			w.AddInt (commandNumber);
			w.AddInt (commandMask);
			Call (0x0F, w);
			lock (extensionHandlers)
			{
				extensionMasks.Add (new int[] { commandNumber, commandMask });
				extensionHandlers.Add (commandHandler);
			}
			return true;
		}

		public void Dispose ()
		{
			ClientStream s = stream;
			if (s != null)
				s.Dispose ();
		}

		private static T[] Copy<T> (List<T> list)
		{
			lock (list)
				return list.ToArray ();
		}

		private void ConnectionClosed (Exception reason)
		{
			IClientNetworkAvailabilityWatcher[] shut = Copy (availabilityWatchers);
			lock (postBoxWatchers)
				postBoxWatchers.Clear ();
			lock (settingsWatchers)
				settingsWatchers.Clear ();
			lock (availabilityWatchers)
				availabilityWatchers.Clear ();
			lock (extensionHandlers)
			{
				extensionMasks.Clear ();
				extensionHandlers.Clear ();
			}
			foreach (IClientNetworkAvailabilityWatcher w in shut)
				ThreadPool.QueueUserWorkItem (delegate { w.Shutdown (reason); });
		}

		/// <summary>Requests from the service: 0x0A box, 0x0C key, 0x0D availability, 0x82 extension command, 0xFE idle close.</summary>
		private byte[] Received (BinaryPackage package)
		{
			BinaryPackageReader r = new BinaryPackageReader (package.Data);
			switch (package.Type)
			{
				case 0x0A:
					string box = r.GetString ();
					foreach (KeyValuePair<string, IClientPostBoxWatcher> p in Copy (postBoxWatchers))
					{
						if (PostBoxName.AreNamesEqual (p.Key, box))
						{
							IClientPostBoxWatcher w = p.Value;
							ThreadPool.QueueUserWorkItem (delegate { w.PostBoxHasMessages (this, box); });
						}
					}
					return new byte[0];
				case 0x0C:
					string key = r.GetString ();
					foreach (IClientSettingsManagersWatcher w in Copy (settingsWatchers))
						ThreadPool.QueueUserWorkItem (delegate { w.WeHaveNewSettingsManagers (key); });
					return new byte[0];
				case 0x0D:
					List<ServerRouteInfo> available = new List<ServerRouteInfo> ();
					List<ServerRouteInfo> unavailable = new List<ServerRouteInfo> ();
					while (!r.IsEmpty)
					{
						byte kind = r.GetByte ();
						ServerRouteInfo i = new ServerRouteInfo (r.GetGuid (), kind >= 2 ? new DateTime (r.GetLong ()) : DateTime.MinValue);
						((kind & 1) != 0 ? available : unavailable).Add (i);
					}
					foreach (IClientNetworkAvailabilityWatcher w in Copy (availabilityWatchers))
						ThreadPool.QueueUserWorkItem (delegate { w.WeHaveNewAvailabilityInfo (available.ToArray (), unavailable.ToArray ()); });
					return new byte[0];
				case 0x82:
					return ExtensionCommand (r.GetString (), package.Data, r.Offset);
				case 0xFE:
					Dispose ();
					return new byte[0];
			}
			return null;
		}

		private byte[] ExtensionCommand (string id, byte[] data, int offset)
		{
			int length = data.Length - offset;
			Packet request = new Packet.ReadState ().Process (data, ref offset, ref length);
			IExtensionCommandHandler handler = null;
			lock (extensionHandlers)
			{
				for (int i = 0; i < extensionHandlers.Count && handler == null; i++)
					if ((request.CommandNumber & extensionMasks[i][1]) == (extensionMasks[i][0] & extensionMasks[i][1]))
						handler = extensionHandlers[i];
			}
			if (handler == null)
				throw new InvalidOperationException (string.Format ("Unknown command number {0}", request.CommandNumber));
			CommandInfo info = new CommandInfo (this, id, request);
			handler.StartHandling (info);
			BinaryPackageWriter w = new BinaryPackageWriter ();
			lock (info)
			{
				info.Inline = false;
				w.AddByte ((byte) (info.Immediate == null ? 0 : 1));
				if (info.Immediate != null)
					w.AddBytes (info.Immediate.GetAsByteArray ());
			}
			return w.GetData ();
		}

		/// <summary>
		/// An extension request forwarded by the service: an answer given while StartHandling runs goes back
		/// with the 0x82 answer, a later one as request 0x10 (id, packet).
		/// </summary>
		private class CommandInfo : ExtensionCommandInfo
		{
			private readonly MessageManager owner;
			private readonly string id;
			internal bool Inline = true;
			internal Packet Immediate;

			public CommandInfo (MessageManager owner, string id, Packet request)
				: base (request)
			{
				this.owner = owner;
				this.id = id;
			}

			public override void SendResponse (Packet response)
			{
				lock (this)
				{
					if (Inline)
					{
						Immediate = response;
						return;
					}
				}
				BinaryPackageWriter w = Writer (id);
				w.AddBytes (response.GetAsByteArray ());
				owner.Call (0x10, w);
			}
		}

		private sealed class ClientStream : BinaryPackageStream
		{
			private readonly MessageManager owner;

			public ClientStream (MessageManager owner, Stream stream, SymmetricAlgorithm encryption)
				: base (stream, encryption, Version)
			{
				this.owner = owner;
			}

			protected override byte[] ReceivedRequest (BinaryPackage package)
			{
				return owner.Received (package);
			}

			protected override void Closed (Exception exception)
			{
				owner.ConnectionClosed (exception);
			}
		}
	}
}
