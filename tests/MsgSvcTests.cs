using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EPO.Framework;
using EPO.Framework.Console;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Commands;
using EPO.Framework.Messaging.Encryption;
using EPO.Framework.Messaging.Settings;
using EPO.Framework.Objects;
using EPO.Framework.Settings;
using RalviVio;
using RalviVio.PostBoxes;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>One message service (RalviVio as its Main starts it) on a free loopback port with text mode on.</summary>
	public sealed class MsgSvcFixture : IDisposable
	{
		public readonly string Root = Path.Combine (Path.GetTempPath (), "msgsvc-" + Guid.NewGuid ().ToString ("N"));
		private readonly string oldRoot = EPOApp.ApplicationRootPath;
		public int Port;
		public int EncryptedPort;
		public global::RalviVio.RalviVio Service;
		private Thread thread;

		public MsgSvcFixture ()
		{
			Directory.CreateDirectory (Root);
			EPOApp.ApplicationRootPath = Root;
			ResolveSettings rs = new ResolveSettings ();
			ResolveSettingsEntry e = new ResolveSettingsEntry ("Echo");
			e.Route = new MessageRoute ();
			e.Route.PostBox = "Test/Echoed";
			rs.Entries = new ResolveSettingsEntry[] { e };
			SettingsManager.UpdateSettings (SettingsManager.Get ("Resolve"), rs, false);
			// Stored before the start: a service without them saves its defaults 5 s later, over the tests' own.
			SettingsManager.UpdateSettings (SettingsManager.Get ("RalviVio"), new MessageServiceSettings (), false);
			Port = FreePort ();
			do EncryptedPort = FreePort (); while (EncryptedPort == Port);
			Start ();
		}

		/// <summary>A listener on 127.0.0.1:port with that key (null: the default key).</summary>
		public static ListenOn Listener (int port, string key)
		{
			ListenOn l = new ListenOn ();
			l.IPAddress = IPAddress.Loopback;
			l.Port = port;
			if (key != null)
				l.EncryptionKey = key;
			return l;
		}

		public static int FreePort ()
		{
			System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener (IPAddress.Loopback, 0);
			l.Start ();
			int port = ((IPEndPoint) l.LocalEndpoint).Port;
			l.Stop ();
			return port;
		}

		public void Start ()
		{
			Service = new global::RalviVio.RalviVio ();
			Service.ListenOn = new ListenOn[] { Listener (Port, "none"), Listener (EncryptedPort, null) };
			Service.UpdateLocalConnectionString = "127.0.0.1:" + Port;
			File.Delete (Service.SettingsFileName);
			thread = new Thread (() => Service.Start (new string[] { "-service" }));
			thread.IsBackground = true;
			thread.Start ();
			for (int i = 0; i < 100; i++)
			{
				try
				{
					new TcpClient ("127.0.0.1", Port).Close ();
					return;
				}
				catch (SocketException)
				{
					Thread.Sleep (100);
				}
			}
			throw new TimeoutException ("service did not start");
		}

		public void Stop ()
		{
			Service.Stop ();
			thread.Join (20000);
		}

		public void Dispose ()
		{
			Stop ();
			EPOApp.ApplicationRootPath = oldRoot;
			try
			{
				Directory.Delete (Root, true);
			}
			catch (IOException)
			{
			}
		}
	}

	/// <summary>The one service that the text and binary protocol tests share.</summary>
	[CollectionDefinition ("MsgSvc")]
	public class MsgSvcCollection : ICollectionFixture<MsgSvcFixture>
	{
	}

	/// <summary>The text protocol from the client side: '!' then UTF-8 through SimpleEncryptStream.</summary>
	public sealed class TextClient : IDisposable
	{
		private readonly TcpClient tcp;
		private readonly Stream stream;
		private readonly StreamReader reader;

		public TextClient (int port)
		{
			tcp = new TcpClient ("127.0.0.1", port);
			tcp.GetStream ().WriteByte ((byte) '!');
			stream = new SimpleEncryptStream (tcp.GetStream (), "SIMPLE_ENCRYPTION_KEY");
			reader = new StreamReader (stream, new UTF8Encoding (false));
			tcp.ReceiveTimeout = 10000;
		}

		public void Send (string text)
		{
			byte[] b = Encoding.UTF8.GetBytes (text);
			stream.Write (b, 0, b.Length);
		}

		public string Line ()
		{
			string s = reader.ReadLine ();
			return s == null ? null : s.TrimStart ('\uFEFF');
		}

		public string Store (string box, string xml)
		{
			Send (string.Format ("STORE 1.0 {0} {1}\r\n{2}", xml.Length, box, xml));
			return Line ();
		}

		public string SendToIn (string xml)
		{
			Send (string.Format ("SEND 1.0 {0}\r\n{1}", xml.Length, xml));
			return Line ();
		}

		/// <summary>The message XML, or null for "No message".</summary>
		public string Extract (string box)
		{
			Send ("EXTRACT 1.0 " + box + "\n");
			string l = Line ();
			if (l == "No message")
				return null;
			Assert.StartsWith ("Size ", l);
			char[] c = new char[int.Parse (l.Substring (5))];
			for (int n = 0; n < c.Length; )
				n += reader.Read (c, n, c.Length - n);
			return new string (c).Trim ();
		}

		/// <summary>Waits up to 15 s for a message in the box.</summary>
		public string WaitFor (string box)
		{
			for (int i = 0; i < 60; i++)
			{
				string m = Extract (box);
				if (m != null)
					return m;
				Thread.Sleep (250);
			}
			return null;
		}

		public string List ()
		{
			Send ("LIST 1.0\n");
			StringBuilder sb = new StringBuilder ();
			for (string l = Line (); l != null && l != "EOL"; l = Line ())
				sb.AppendLine (l);
			return sb.ToString ();
		}

		public void Dispose ()
		{
			tcp.Close ();
		}
	}

	[ShortTypeName ("test/msgsvc-command")]
	public class MsgSvcTestCommand : MessageCommandData
	{
		public static readonly ManualResetEvent Executed = new ManualResetEvent (false);
		[Field]
		public string Text;

		protected override void Execute ()
		{
			if (Text == "go" && ExecutingMessage != null)
				Executed.Set ();
		}
	}

	[Collection ("MsgSvc")]
	public class MsgSvcTests
	{
		private readonly MsgSvcFixture svc;

		public MsgSvcTests (MsgSvcFixture svc)
		{
			this.svc = svc;
		}

		private static string Msg (string to, string devices, string data)
		{
			return "<message><to postbox=\"" + to + "\">" + devices + "</to><data content-type=\"x\">" + data + "</data><from/></message>";
		}

		[Fact]
		public void TextProtocolStoresListsExtractsAndRejects ()
		{
			using (TextClient c = new TextClient (svc.Port))
			{
				c.Send ("HELLO\r\n");
				Assert.Equal ("LORVATROMsgQueue", c.Line ());
				Assert.Equal ("2.5", c.Line ());
				Assert.Equal ("Ok", c.Store ("Text/A", Msg ("Text/A", "", "hi")));
				Assert.Equal ("Ok", c.Store ("Void", Msg ("Void", "", "dropped")));
				string list = c.List ();
				Assert.Contains ("1 @ Text/A", list);
				Assert.Contains ("0 @ Void", list);
				Assert.Contains (">hi</data>", c.Extract ("Text/A"));
				Assert.Null (c.Extract ("Text/A"));
				c.Send ("STORE 1.0 x Text/A\n");
				Assert.Equal ("Error in command", c.Line ());
				c.Send ("EXTRACT 1.0 bad name\n");
				Assert.Equal ("Error in command", c.Line ());
				c.Send ("FOO\n");
				Assert.Equal ("Unknown command: FOO", c.Line ());
				Assert.Null (c.Line ());
			}
			using (TextClient c = new TextClient (svc.Port))
			{
				long before = GC.GetTotalMemory (true);
				c.Send ("STORE 1.0 2147483000 Text/A\r\n<message>");
				Thread.Sleep (1000);
				Assert.True (GC.GetTotalMemory (false) - before < 1L << 30);
			}
		}

		[Fact]
		public void TextProtocolIsRefusedOnAnEncryptedListener ()
		{
			using (TextClient c = new TextClient (svc.EncryptedPort))
			{
				c.Send ("HELLO\r\n");
				Assert.Null (c.Line ());
			}
		}

		[Fact]
		public void SendRoutesThroughInToTheToPostBox ()
		{
			using (TextClient c = new TextClient (svc.Port))
			{
				Assert.Equal ("Ok", c.SendToIn (Msg ("Route/Target", "", "routed")));
				string m = c.WaitFor ("Route/Target");
				Assert.Contains ("routed", m);
				Assert.Contains ("<from><device protocol=\"resolve\">" + EPOApp.DeviceName + "</device></from>", m);
			}
		}

		[Fact]
		public void SplitSendsACopyPerRoute ()
		{
			using (TextClient c = new TextClient (svc.Port))
			{
				c.SendToIn (Msg ("Split/A", "<device protocol=\"split\"><route postbox=\"Split/B\"/><route/></device>", "s"));
				Assert.Contains ("senton", c.WaitFor ("Split/A"));
				Assert.NotNull (c.WaitFor ("Split/B"));
			}
		}

		[Fact]
		public void HaltParksAndResumeReleases ()
		{
			using (TextClient c = new TextClient (svc.Port))
			{
				c.SendToIn (Msg ("Halt/Target", "<device protocol=\"halt\">Slot1</device>", "h"));
				for (int i = 0; i < 60 && !c.List ().Contains ("1 @ Protocol/Halt/Queues/Slot1"); i++)
					Thread.Sleep (250);
				Assert.Contains ("1 @ Protocol/Halt/Queues/Slot1", c.List ());
				Assert.Null (c.Extract ("Halt/Target"));
				c.SendToIn ("<message><to postbox=\"Protocol/Halt\"/><data content-type=\"protocol/halt/command/resume\"><queue>Slot1</queue></data><from/></message>");
				Assert.Contains ("protocol=\"halt\"", c.WaitFor ("Halt/Target"));
				Assert.Null (c.Extract ("Errors"));
			}
		}

		[Fact]
		public void ResolveAliasFromSettingsDeliversToItsTarget ()
		{
			using (TextClient c = new TextClient (svc.Port))
			{
				c.Store (PostBoxName.ResolvePostBox ("Echo"), Msg ("Ignored", "", "e"));
				Assert.Contains (">e</data>", c.WaitFor ("Test/Echoed"));
			}
		}

		[Fact]
		public void ResolveDeviceQueuesForThatDevice ()
		{
			using (TextClient c = new TextClient (svc.Port))
			{
				c.SendToIn (Msg ("Far/Box", "<device protocol=\"resolve\">FarDevice</device>", "r"));
				for (int i = 0; i < 60 && !c.List ().Contains ("Protocol/Resolve/Queues/FarDevice"); i++)
					Thread.Sleep (250);
				Assert.Contains ("Protocol/Resolve/Queues/FarDevice", c.List ());
			}
		}

		[Fact]
		public void UnprocessableMessageLandsInErrors ()
		{
			using (TextClient c = new TextClient (svc.Port))
			{
				c.SendToIn ("<message><to/><data content-type=\"x\">lost</data><from/></message>");
				string m = c.WaitFor ("Errors");
				Assert.Contains ("RalviVio/Error", m);
				Assert.Contains ("lost", m);
			}
		}

		[Fact]
		public void CommandPostBoxExecutesMessageCommandData ()
		{
			Message m = new Message ();
			MsgSvcTestCommand cmd = new MsgSvcTestCommand ();
			cmd.Text = "go";
			m.SetData (cmd);
			m.To.PostBox = "Commands/RalviVio";
			using (TextClient c = new TextClient (svc.Port))
				c.Store ("Commands/RalviVio", m.MessageAsString);
			Assert.True (MsgSvcTestCommand.Executed.WaitOne (15000));
		}

		[Fact]
		public void DebugOutputShowsThePostBoxTable ()
		{
			PostBoxManager pbm = (PostBoxManager) typeof (global::RalviVio.RalviVio).GetField ("pbm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue (svc.Service);
			foreach (int level in new int[] { 0, 1, 2 })
			{
				OutputToHtmlRedirector html = new OutputToHtmlRedirector (false, null);
				OutputWriter.RedirectStdOutTo = html;
				try
				{
					pbm.WriteDebugOutput (level);
				}
				finally
				{
					OutputWriter.RedirectStdOutTo = null;
				}
				Assert.Contains ("Debug output level " + level, html.ToString ());
				Assert.Contains ("Errors", html.ToString ());
			}
		}

		[Fact]
		public void LocalConnectionStringIsWrittenToTheRegistry ()
		{
			using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey (@"Software\The Early Warning Company\EPO"))
				Assert.Equal ("127.0.0.1:" + svc.Port, k.GetValue ("MsgSvcConnectionString"));
		}

		[Fact]
		public void MessagesSurviveARestartAndComeOutByPriorityUnlessExpired ()
		{
			using (TextClient c = new TextClient (svc.Port))
			{
				c.Store ("Keep/Box", Msg ("Keep/Box", "", "low").Replace ("<message>", "<message priority=\"Low\">"));
				c.Store ("Keep/Box", Msg ("Keep/Box", "", "high").Replace ("<message>", "<message priority=\"High\">"));
				c.Store ("Keep/Box", Msg ("Keep/Box", "", "gone").Replace ("<message>", "<message priority=\"Alarm\" expiretimeout=\"1\">"));
				c.Store ("Keep/Inter", Msg ("Keep/Inter", "", "i").Replace ("<message>", "<message priority=\"Interactive\">"));
				for (int i = 1; i <= 3; i++)
					c.Store ("Keep/Order", Msg ("Keep/Order", "", "o" + i).Replace ("<message>", "<message created=\"2020-01-01T00:00:00Z\">"));
			}
			svc.Stop ();
			Thread.Sleep (1200);
			svc.Start ();
			using (TextClient c = new TextClient (svc.Port))
			{
				Assert.Contains ("1 @ Keep/Inter", c.List ());
				Assert.Contains (">high<", c.Extract ("Keep/Box"));
				Assert.Contains (">low<", c.Extract ("Keep/Box"));
				Assert.Null (c.Extract ("Keep/Box"));
				for (int i = 1; i <= 3; i++)
					Assert.Contains (">o" + i + "<", c.Extract ("Keep/Order"));
			}
		}

		[Fact]
		public void OptimizedPostBoxDropsItsOldestMessage ()
		{
			PostBoxManager pbm = (PostBoxManager) typeof (global::RalviVio.RalviVio).GetField ("pbm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue (svc.Service);
			PostBox box = pbm.Get ("Drop/Box");
			Assert.Null (box.Extract ());
			for (int i = 1; i <= 101; i++)
				box.Store (new Message (Msg ("Drop/Box", "", "d" + i)));
			Assert.True (box.DropOldest ());
			Assert.Contains (">d2<", box.Extract ().MessageAsString);
			box.Flush ();
			box.Store (new Message (Msg ("Drop/Box", "", "x")));
			Assert.True (box.DropOldest ());
			Assert.False (box.WaitHandle.WaitOne (0, false));
		}
	}

	public class MsgSvcRuleTests
	{
		[Theory]
		[InlineData ("Test/A", true)]
		[InlineData ("Protocol/Tcpip/Queues/127.0.0.1:7473#12", true)]
		[InlineData ("", false)]
		[InlineData ("A//B", false)]
		[InlineData ("A/../B", false)]
		[InlineData ("bad name", false)]
		[InlineData ("A\\B", false)]
		public void PostBoxNameValidity (string name, bool valid)
		{
			Assert.Equal (valid, PostBoxName.IsNameValid (name));
		}

		[Fact]
		public void ExtensionListenerStartsOnceItsPortIsFree ()
		{
			MessageServiceSettings.ExtensionListenerInfo info = new MessageServiceSettings.ExtensionListenerInfo ();
			info.Enabled = true;
			info.PortNumber = MsgSvcFixture.FreePort ();
			global::RalviVio.Extensions.ExtensionListener l = new global::RalviVio.Extensions.ExtensionListener (null);
			System.Net.Sockets.TcpListener busy = new System.Net.Sockets.TcpListener (IPAddress.Loopback, info.PortNumber);
			busy.Start ();
			l.Setup (info);
			busy.Stop ();
			l.Setup (info);
			new TcpClient ("127.0.0.1", info.PortNumber).Close ();
			l.Setup (null);
		}

		[Fact]
		public void SimpleLockTimeoutEndsWhileOtherLocksAreReleased ()
		{
			SimpleLock held = new SimpleLock (), other = new SimpleLock ();
			Thread owner = new Thread (() => held.ExclusiveLock ());
			owner.Start ();
			owner.Join ();
			ManualResetEvent done = new ManualResetEvent (false);
			Thread releaser = new Thread (() => { for (int i = 0; i < 3000 && !done.WaitOne (1, false); i++) { other.SharedLock (); other.ReleaseLock (); } });
			releaser.Start ();
			DateTime start = DateTime.UtcNow;
			Assert.False (held.TrySharedLock (200));
			Assert.True (DateTime.UtcNow - start < TimeSpan.FromSeconds (2));
			done.Set ();
			releaser.Join ();
		}

		[Fact]
		public void ListenOnPropertiesConvertTheirOwnTypes ()
		{
			System.ComponentModel.PropertyDescriptorCollection p = System.ComponentModel.TypeDescriptor.GetProperties (typeof (ListenOn));
			Assert.Equal (IPAddress.Loopback, p["IPAddress"].Converter.ConvertFromInvariantString ("127.0.0.1"));
			Assert.Equal (7474, p["Port"].Converter.ConvertFromInvariantString ("7474"));
		}

		[Fact]
		public void MessageXmlRoundTripKeepsRoutesPriorityAndExpiry ()
		{
			string xml = "<message priority=\"High\" expiretimeout=\"60\"><to postbox=\"A/B\"><device protocol=\"tcpip\">h:1#2</device><device protocol=\"split\"><route postbox=\"C\"><device protocol=\"halt\">S</device></route></device></to><data content-type=\"x\"><y/></data><from><device senton=\"t\">D</device></from></message>";
			Message m = new Message (xml);
			Assert.Equal (2, ((TcpIpTransit) m.To.GetFirst ()).SourcePort);
			Assert.Equal ("D", ((ResolveTransit) m.From.GetFirst ()).Device);
			Message back = new Message (m.MessageAsString);
			Assert.Equal (m.MessageAsString, back.MessageAsString);
			Assert.Equal (Message.PriorityLevel.High, back.Priority);
			Assert.Equal (TimeSpan.FromSeconds (60), back.ExpireTimeout);
			Assert.False (back.HasExpired);
			Assert.Throws<FormatException> (() => new Message ("<msg/>"));
		}

		[Fact]
		public void PostBoxFileRoundTripPlainEncryptedAndWide ()
		{
			string dir = Path.Combine (Path.GetTempPath (), "pbf-" + Guid.NewGuid ().ToString ("N"));
			string wide = new string ('\u20AC', 3000);
			foreach (byte[] key in new byte[][] { null, new byte[32] })
			{
				EPO.Framework.Settings.Encryption.Configuration.Key = key;
				try
				{
					PostBoxFile f = new PostBoxFile (Path.Combine (dir, "f" + (key == null ? 0 : 1) + ".pbx"));
					Message m = new Message ("<message><to postbox=\"A\"/><data content-type=\"x\">" + wide + "</data></message>");
					m.ExpireTimeout = TimeSpan.FromHours (1);
					f.Store (m);
					Message back = f.Extract ();
					Assert.Equal (m.MessageAsString, back.MessageAsString);
					Assert.Equal (m.ExpireTimeout, back.ExpireTimeout);
					Assert.Equal (m.LocalTimeCreatedUtc, back.LocalTimeCreatedUtc);
					Assert.Null (f.Extract ());
					f.Store (m);
					f.InvalidateEntiesCache ();
					f.Store (m);
					Assert.Equal (2, f.GetInfo ().Count);
					f.Close ();
				}
				finally
				{
					EPO.Framework.Settings.Encryption.Configuration.Key = null;
				}
			}
			Directory.Delete (dir, true);
		}

		[Fact]
		public void ObjectXmlRoundTripOfSettings ()
		{
			ResolveSettings rs = new ResolveSettings ();
			ResolveSettingsEntry e = new ResolveSettingsEntry ("N");
			e.Route = new MessageRoute ();
			e.Route.Add (new ResolveTransit ("Dev"));
			e.Route.PostBox = "P";
			rs.Entries = new ResolveSettingsEntry[] { e };
			ResolveSettings back = (ResolveSettings) XmlBuilder.BuildFromXmlString (null, XmlExporter.ExportToXmlString ("settings", rs));
			Assert.Equal (e.Route, back.Entries[0].Route);
			string[] s = (string[]) XmlBuilder.BuildFromXmlString (null, XmlExporter.ExportToXmlString ("x", new string[] { "a", null }));
			Assert.Equal (new string[] { "a", null }, s);
			Assert.Equal (1.0 / 3, XmlBuilder.BuildFromXmlString (null, XmlExporter.ExportToXmlString ("x", 1.0 / 3)));
			Assert.Equal (1f / 3, XmlBuilder.BuildFromXmlString (null, XmlExporter.ExportToXmlString ("x", 1f / 3)));
		}
	}
}
