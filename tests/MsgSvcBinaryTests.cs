using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using EPO.Framework;
using EPO.Framework.Extensions;
using EPO.Framework.Extensions.Communications;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Messaging.Connectors;
using EPO.Framework.Messaging.Encryption;
using EPO.Framework.Net;
using EPO.Framework.Settings;
using RalviVio;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>A bare end of the binary framing whose requests a delegate answers.</summary>
	public sealed class RawStream : BinaryPackageStream
	{
		private readonly Func<BinaryPackage, byte[]> handler;
		public readonly ManualResetEvent WasClosed = new ManualResetEvent (false);

		public RawStream (Stream s, SymmetricAlgorithm enc, Func<BinaryPackage, byte[]> handler) : base (s, enc, 8)
		{
			this.handler = handler;
			Start ();
		}

		protected override byte[] ReceivedRequest (BinaryPackage p) { return handler (p); }
		protected override void Closed (Exception e) { WasClosed.Set (); }

		/// <summary>Handshake 'b' 8 0 (clear) with the service, then the framing.</summary>
		public static RawStream Connect (int port, Func<BinaryPackage, byte[]> handler)
		{
			NetworkStream ns = new TcpClient ("127.0.0.1", port).GetStream ();
			ns.Write (new byte[] { 0x62, 8 }, 0, 2);
			Assert.Equal (8, ns.ReadByte ());
			ns.Write (new byte[] { 0, 0 }, 0, 2);
			return new RawStream (ns, null, handler);
		}

		public byte[] Call (byte type, byte[] data)
		{
			using (WaitForAnswer w = SendRequest (type, data))
				return w.Wait ().Data;
		}
	}

	[Collection ("MsgSvc")]
	public class MsgSvcBinaryTests
	{
		private readonly MsgSvcFixture svc;
		private static int extPort;

		public MsgSvcBinaryTests (MsgSvcFixture svc)
		{
			this.svc = svc;
		}

		private static Message Msg (string to, string data)
		{
			return new Message ("<message><to postbox=\"" + to + "\"/><data content-type=\"x\">" + data + "</data><from/></message>");
		}

		private MessageManager Clear ()
		{
			return new MessageManager ("127.0.0.1:" + svc.Port, new byte[0]);
		}

		private static Message WaitFor (IClient c, string box)
		{
			for (int i = 0; i < 60; i++)
			{
				Message m = c.ExtractMessage (box);
				if (m != null)
					return m;
				Thread.Sleep (250);
			}
			return null;
		}

		/// <summary>
		/// Turns the extension port on through the "RalviVio" settings, allowing the given peers; binary stores
		/// make the service read its changed settings. Returns once a list request gets an answer or not, as expected.
		/// </summary>
		private int ExtensionPort (IPRange[] allow, bool answered)
		{
			if (extPort == 0)
				extPort = MsgSvcFixture.FreePort ();
			MessageServiceSettings s = new MessageServiceSettings ();
			s.ExtensionListener.Enabled = true;
			s.ExtensionListener.PortNumber = extPort;
			s.ExtensionListener.AllowIPs = allow;
			SettingsManager.UpdateSettings (SettingsManager.Get ("RalviVio"), s, false);
			using (MessageManager m = Clear ())
			{
				for (int i = 0; i < 40; i++)
				{
					Thread.Sleep (250);
					m.Store (Msg ("Void", "poke"), "Void");
					Packet p;
					try
					{
						p = Ext (extPort, 0x01000003, new byte[0]);
					}
					catch (SocketException)
					{
						continue;
					}
					if ((p != null) == answered)
						return extPort;
				}
			}
			throw new TimeoutException ("extension port settings not taken");
		}

		private static Packet Ext (int port, int command, byte[] data)
		{
			using (TcpClient t = new TcpClient ("127.0.0.1", port))
			{
				t.ReceiveTimeout = 10000;
				byte[] b = new Packet (command, data).GetAsByteArray ();
				t.GetStream ().Write (b, 0, b.Length);
				Packet.ReadState st = new Packet.ReadState ();
				byte[] buf = new byte[65536];
				try
				{
					for (int n; (n = t.GetStream ().Read (buf, 0, buf.Length)) > 0; )
					{
						int o = 0;
						Packet p = st.Process (buf, ref o, ref n);
						if (p != null)
							return p;
					}
				}
				catch (IOException)
				{
				}
				return null;
			}
		}

		private static byte[] Str (string s)
		{
			BinaryPackageWriter w = new BinaryPackageWriter ();
			w.AddString (s);
			return w.GetData ();
		}

		private class Watcher : IClientPostBoxWatcher, IExtensionCommandHandler, IClientSettingsManagersWatcher, IClientNetworkAvailabilityWatcher, IHandleSettingsChange, IPostBoxMonitorMessageHandler
		{
			public readonly ManualResetEvent Updated = new ManualResetEvent (false);
			public void SettingsUpdate (SettingsVersion v) { if (v.IsName ("BinLater")) Updated.Set (); }
			public int Failed;
			public void ReceivedMessage (PostBoxMonitor m, string box, Message msg) { Failed++; throw new InvalidOperationException ("fails"); }
			public bool ShouldRetryMessageOnError (PostBoxMonitor m, string box, ref Message msg, out Message stored, ref bool wait, Exception ex) { stored = null; return false; }
			public readonly ManualResetEvent NewKey = new ManualResetEvent (false);
			public string Key;
			public void WeHaveNewSettingsManagers (string key) { Key = key; NewKey.Set (); }
			public void WeHaveNewAvailabilityInfo (ServerRouteInfo[] a, ServerRouteInfo[] u) { }
			public void Shutdown (Exception e) { }
			public readonly ManualResetEvent Signalled = new ManualResetEvent (false);
			public void PostBoxHasMessages (IClient c, string box) { Signalled.Set (); }
			public bool HandlesCommand (IExtensionCommandInfo i) { return true; }

			public void StartHandling (IExtensionCommandInfo i)
			{
				string s = i.Reader.GetString ();
				if (s == "now")
					i.SendResponse (Str ("answered now"));
				else
					ThreadPool.QueueUserWorkItem (delegate { Thread.Sleep (100); i.SendError ("answered later"); });
			}
		}

		[Fact]
		public void StoreWatchListExtractFlushOnClearAndEncryptedListeners ()
		{
			using (MessageManager m = Clear ())
				for (int i = 1; i <= 5; i++)
					m.Store (Msg ("Bin/Order", "m" + i), "Bin/Order");
			DateTime onDisk = DateTime.UtcNow.AddSeconds (5);
			foreach (MessageManager m in new MessageManager[] { Clear (), new MessageManager ("127.0.0.1:" + svc.EncryptedPort, null) })
			{
				using (m)
				{
					Watcher w = new Watcher ();
					Assert.True (m.BeginWatchPostBox ("Bin/Watched", w));
					m.Store (Msg ("Bin/Watched", "w"), "Bin/Watched");
					Assert.True (w.Signalled.WaitOne (10000));
					Assert.Contains (m.ListPostBoxes (), r => r.Name == "Bin/Watched" && r.Count == 1);
					Assert.Contains (">w</data>", m.ExtractMessage ("Bin/Watched").MessageAsString);
					Assert.Null (m.ExtractMessage ("Bin/Watched"));
					m.Flush ("Bin/Watched");
					m.EndWatchPostBox ("Bin/Watched", w);
					Assert.True (m.IsConnected ());
				}
				Assert.False (m.IsConnected ());
			}
			Thread.Sleep (onDisk > DateTime.UtcNow ? onDisk - DateTime.UtcNow : TimeSpan.Zero);
			using (MessageManager m = Clear ())
				for (int i = 1; i <= 5; i++)
					Assert.Contains (">m" + i + "</data>", m.ExtractMessage ("Bin/Order").MessageAsString);
		}

		[Fact]
		public void MoreThan62WatchedPostBoxesStillSignal ()
		{
			using (MessageManager m = Clear ())
			{
				Watcher w = new Watcher ();
				for (int i = 0; i < 63; i++)
					m.BeginWatchPostBox ("Bin/Many/" + i, w);
				m.Store (Msg ("Bin/Many/62", "m"), "Bin/Many/62");
				Assert.True (w.Signalled.WaitOne (10000));
			}
		}

		[Fact]
		public void SendRoutesThroughInAndGetInfoDescribesTheService ()
		{
			using (MessageManager m = new MessageManager ("127.0.0.1:" + svc.EncryptedPort, Configuration.DefaultEncryptionKey))
			{
				int sent = 0;
				bool[] done = new bool[2];
				m.SendMultiple (new Message[] { Msg ("Bin/Sent", "1"), Msg ("Bin/Sent", "2") }, ref sent, done);
				Assert.Equal (2, sent);
				Assert.NotNull (WaitFor (m, "Bin/Sent"));
				ServerInfo info = m.GetInfo ();
				Assert.Equal (EPOApp.DeviceName, info.DeviceName);
				Assert.Equal ("tcp:127.0.0.1:" + svc.EncryptedPort, info.QueryDestination);
				Assert.StartsWith ("tcp:127.0.0.1:", info.QuerySource);
				Assert.Contains ("Bin/Sent", m.GetDebugOutputAsHtml (1));
			}
		}

		[Fact]
		public void PeerGreetingSubscriptionsAndRegisteredResolve ()
		{
			using (MessageManager watching = Clear ())
			using (MessageManager peer = Clear ())
			{
				Watcher w = new Watcher ();
				Assert.True (watching.BeginWatchSettingsManagers (w));
				Assert.True (watching.BeginWatchNetworkAvailability (w));
				peer.WeAreConnected ("PeerDevice");
				peer.UpdateRouteInformation (new ServerRouteInfo[] { new ServerRouteInfo (Guid.NewGuid (), DateTime.UtcNow) }, null);
				string html = peer.GetDebugOutputAsHtml (2);
				Assert.Contains ("PeerDevice", html);
				Assert.Contains ("[SettingsManagerKey]", html);
				Assert.Contains ("[NetworkAvailability]", html);
				peer.RegisterResolve ("SettingsManager", "Apps/Settings/In");
				Assert.True (w.NewKey.WaitOne (20000));
				Assert.Equal (peer.GetInfo ().SettingsManagersKey, w.Key);
				peer.Store (Msg ("Ignored", "r"), PostBoxName.ResolvePostBox ("SettingsManager"));
				Assert.NotNull (WaitFor (peer, "Apps/Settings/In"));
			}
		}

		[Fact]
		public void InProcessClientWorksOnThePostBoxesAndReportsAFailedStore ()
		{
			IClient local = ClientProviders.ConnectTo ("127.0.0.1:" + svc.Port, null);
			Assert.IsNotType<MessageManager> (local);
			Assert.IsNotType<MessageManager> (ClientProviders.ConnectTo (null, Configuration.DefaultEncryptionKey));
			using (IClient remote = ClientProviders.ConnectTo ("127.0.0.1:" + svc.EncryptedPort, null))
				Assert.True (remote.IsConnected ());
			int stored = 0;
			bool[] done = new bool[3];
			Assert.ThrowsAny<Exception> (() => local.StoreMultiple (new Message[] { Msg ("Bin/Local", "a"), null, Msg ("Bin/Local", "c") }, "Bin/Local", ref stored, done));
			Assert.Equal (new bool[] { true, false, true }, done);
			Assert.Equal (2, stored);
			Assert.Contains (local.ListPostBoxes (), r => r.Name == "Bin/Local" && r.Count == 2);
			Assert.NotNull (local.ExtractMessage ("Bin/Local"));
			Assert.Equal (EPOApp.DeviceName, local.GetInfo ().DeviceName);
		}

		[Fact]
		public void SettingsChangeReachesHandlersWhileAnotherSettingsFileIsOpen ()
		{
			Watcher w = new Watcher ();
			SettingsManager.UpdateSettings (SettingsManager.Get ("BinOpen"), "<settings />", false);
			SettingsManager.AddSettingsChangeHandler (w);
			try
			{
				using (new FileStream (Path.Combine (EPOApp.ExpandFileName ("Settings"), "BinOpen.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				{
					SettingsManager.UpdateSettings (SettingsManager.Get ("BinLater"), "<settings />", false);
					Assert.True (w.Updated.WaitOne (5000));
				}
			}
			finally
			{
				SettingsManager.RemoveSettingsChangeHandler (w);
			}
		}

		[Fact]
		public void PostBoxMonitorGoesOnWhenAFailedMessageCannotBeStored ()
		{
			Watcher w = new Watcher ();
			PostBoxMonitor monitor = new PostBoxMonitor ();
			monitor.Setup ("Bin/Monitored", "Bin/Monitored Errors", w);
			using (IClient local = ClientProviders.ConnectTo (null, Configuration.DefaultEncryptionKey))
				for (int i = 0; i < 2; i++)
					local.Store (Msg ("Bin/Monitored", "m" + i), "Bin/Monitored");
			monitor.Start ();
			for (int i = 0; i < 40 && w.Failed < 2; i++)
				Thread.Sleep (250);
			monitor.AskToQuit ();
			monitor.Join ();
			Assert.Equal (2, w.Failed);
		}

		[Fact]
		public void ExtensionPortListsSendsExtractsAndForwardsToARegisteredClient ()
		{
			int port = ExtensionPort (IPRange.Loopbacks, true);
			Assert.Equal (0, Ext (port, 0x01000002, Str (Msg ("Bin/Ext", "x").MessageAsString)).Data.Length);
			Packet p = null;
			for (int i = 0; i < 60 && (p == null || p.Data.Length == 0); i++, Thread.Sleep (250))
				p = Ext (port, 0x01000001, Str ("Bin/Ext"));
			Assert.Contains (">x</data>", new BinaryPackageReader (p.Data).GetString ());
			BinaryPackageReader list = new BinaryPackageReader (Ext (port, 0x01000003, new byte[0]).Data);
			bool sawIn = false;
			while (list.GetByte () == 1)
			{
				sawIn |= list.GetString () == "In";
				list.GetInt ();
			}
			Assert.True (sawIn);
			p = Ext (port, 0x7F000000, new byte[0]);
			Assert.Equal (-1, p.CommandNumber);
			Assert.Equal ("Unknown command number 2130706432", new BinaryPackageReader (p.Data).GetString ());

			using (MessageManager m = Clear ())
			{
				Assert.True (m.RegisterExtensionCommands (0x7F000000, unchecked ((int) 0xFF000000), new Watcher ()));
				p = Ext (port, 0x7F000001, Str ("now"));
				Assert.Equal (0x7F000001, p.CommandNumber);
				Assert.Equal ("answered now", new BinaryPackageReader (p.Data).GetString ());
				p = Ext (port, 0x7F000002, Str ("later"));
				Assert.Equal (-1, p.CommandNumber);
				Assert.Equal ("answered later", new BinaryPackageReader (p.Data).GetString ());
			}
		}

		[Fact]
		public void ExtensionAnswerThatIsNoPacketBecomesAnError ()
		{
			int port = ExtensionPort (IPRange.Loopbacks, true);
			RawStream raw = null;
			raw = RawStream.Connect (svc.Port, pkg =>
			{
				string id = new BinaryPackageReader (pkg.Data).GetString ();
				ThreadPool.QueueUserWorkItem (delegate
				{
					BinaryPackageWriter w = new BinaryPackageWriter ();
					w.AddString (id);
					w.AddBytes (new byte[] { 1, 2, 3 });
					raw.Call (0x10, w.GetData ());
				});
				return new byte[] { 0 };
			});
			using (raw)
			{
				BinaryPackageWriter reg = new BinaryPackageWriter ();
				reg.AddInt (0x6E000000);
				reg.AddInt (-1);
				raw.Call (0x0F, reg.GetData ());
				Packet p = Ext (port, 0x6E000000, new byte[0]);
				Assert.Equal ("Unable to parse the response", new BinaryPackageReader (p.Data).GetString ());
			}
		}

		[Fact]
		public void ExtensionPortRefusesPeersOutsideAllowIPs ()
		{
			ExtensionPort (new IPRange[] { new IPRange (IPAddress.IPv6Loopback, IPAddress.IPv6Loopback) }, false);
			ExtensionPort (IPRange.Loopbacks, true);
		}

		[Fact]
		public void ServiceRefusesUnknownRequestsVersionsAndKeys ()
		{
			using (RawStream raw = RawStream.Connect (svc.Port, p => null))
			{
				ApplicationException e = Assert.Throws<ApplicationException> (() => raw.Call (0x55, new byte[0]));
				Assert.Equal ("Unknown request 0x55", e.Message);
				Assert.NotNull (raw.Call (0x0B, new byte[0]));
			}
			using (TcpClient t = new TcpClient ("127.0.0.1", svc.Port))
			{
				t.GetStream ().Write (new byte[] { 0x62, 9 }, 0, 2);
				Assert.NotEqual (9, t.GetStream ().ReadByte ());
				t.GetStream ().WriteByte (0);
				Assert.Equal (-1, t.GetStream ().ReadByte ());
			}
			using (TcpClient t = new TcpClient ("127.0.0.1", svc.Port))
			{
				long before = GC.GetTotalMemory (true);
				t.GetStream ().Write (new byte[] { 0x62, 8 }, 0, 2);
				Assert.Equal (8, t.GetStream ().ReadByte ());
				t.GetStream ().Write (new byte[] { 0, 0, 0xF0, 0xFF, 0xFF, 0x7F }, 0, 6);
				Thread.Sleep (1000);
				Assert.True (GC.GetTotalMemory (false) - before < 1L << 30);
			}
			Assert.Throws<SocketException> (() => ClientProviders.ConnectTo ("127.0.0.1:" + MsgSvcFixture.FreePort (), null));
			Assert.Throws<IOException> (() => new MessageManager ("127.0.0.1:" + svc.Port, null).GetInfo ());
			Assert.Throws<IOException> (() => new MessageManager ("127.0.0.1:" + svc.EncryptedPort, new byte[0]).GetInfo ());
		}
	}

	[Collection ("MsgSvc")]
	public class BinaryFramingTests
	{
		[Fact]
		public void RequestsRunBothWaysClearAndEncryptedWithErrorAnswersAndClose ()
		{
			foreach (bool encrypted in new bool[] { false, true })
			{
				System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener (IPAddress.Loopback, 0);
				l.Start ();
				TcpClient ca = new TcpClient ("127.0.0.1", ((IPEndPoint) l.LocalEndpoint).Port);
				Socket sb = l.AcceptSocket ();
				l.Stop ();
				SymmetricAlgorithm encA = encrypted ? Configuration.GetEncryptor (Configuration.DefaultEncryptionKey, null) : null;
				SymmetricAlgorithm encB = encrypted ? Configuration.GetEncryptor (Configuration.DefaultEncryptionKey, encA.IV) : null;
				Func<BinaryPackage, byte[]> reverse = p =>
				{
					if (p.Type == 0x66)
						throw new InvalidOperationException ("refused");
					if (p.Type == 0x55)
						return null;
					byte[] d = (byte[]) p.Data.Clone ();
					Array.Reverse (d);
					return d;
				};
				RawStream b = new RawStream (new NetworkStream (sb, true), encB, reverse);
				using (RawStream a = new RawStream (ca.GetStream (), encA, reverse))
				{
					for (int i = 0; i < 3; i++)
					{
						Assert.Equal (new byte[] { 3, 2, 1 }, a.Call (0x01, new byte[] { 1, 2, 3 }));
						Assert.Equal (new byte[0], b.Call (0x02, new byte[0]));
						Assert.Equal (new byte[] { 9, 8 }, b.Call (0xFE, new byte[] { 8, 9 }));
					}
					Assert.Equal ("refused", Assert.Throws<ApplicationException> (() => a.Call (0x66, new byte[0])).Message);
					Assert.Equal ("Unknown request 0x55", Assert.Throws<ApplicationException> (() => b.Call (0x55, new byte[0])).Message);
				}
				Assert.True (b.WasClosed.WaitOne (5000));
				Assert.Null (b.SendRequest (0x01, new byte[0]).Wait ());
			}
		}

		[Fact]
		public void ExtensionPacketsSurviveBeingSplitAnywhere ()
		{
			byte[] all = new byte[0];
			foreach (Packet p in new Packet[] { new Packet (7, new byte[] { 1, 2 }), new Packet (-1, new byte[0]), new Packet (0x01000003, new byte[300]) })
			{
				byte[] b = p.GetAsByteArray ();
				Array.Resize (ref all, all.Length + b.Length);
				Array.Copy (b, 0, all, all.Length - b.Length, b.Length);
			}
			Packet.ReadState st = new Packet.ReadState ();
			int count = 0;
			for (int offset = 0; offset < all.Length; )
			{
				int length = Math.Min (5, all.Length - offset);
				while (length > 0)
				{
					Packet p = st.Process (all, ref offset, ref length);
					if (p != null)
						Assert.Equal (new int[] { 7, -1, 0x01000003 }[count++], p.CommandNumber);
				}
			}
			Assert.Equal (3, count);
			BinaryPackageWriter w = new BinaryPackageWriter ();
			w.AddInt (7);
			w.AddInt (-1);
			int o = 0, n = 8;
			Assert.Throws<IOException> (() => new Packet.ReadState ().Process (w.GetData (), ref o, ref n));
		}
	}
}
