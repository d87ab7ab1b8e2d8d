using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using EPO.Framework;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Messaging.Settings;
using EPO.Framework.Objects;
using EPO.Framework.Settings;
using RalviVio;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// A message service as its own process (`mono RalviVio.exe -service` from a temp copy), so that two of them,
	/// each with its own device name, settings store and post boxes, run side by side: a text listener (key none)
	/// and a binary listener (default key) on free loopback ports.
	/// </summary>
	public sealed class ChildService : IDisposable
	{
		public readonly string Root = Path.Combine (Path.GetTempPath (), "msgsvc-net-" + Guid.NewGuid ().ToString ("N"));
		public readonly string Device;
		public readonly int TextPort = MsgSvcFixture.FreePort (), BinPort = MsgSvcFixture.FreePort ();
		private readonly StringBuilder output = new StringBuilder ();
		private Process process;

		/// <summary>udpPort 0 = no discovery; else AutoDiscover on that port through the loopback broadcast. key: that of the
		/// binary listener and of the discovery (null = the default key).</summary>
		public ChildService (string device, int udpPort, bool start = true, string key = null)
		{
			Device = device;
			Directory.CreateDirectory (Root);
			string bin = Path.GetDirectoryName (new Uri (typeof (global::RalviVio.RalviVio).Assembly.CodeBase).LocalPath);
			foreach (string f in Directory.GetFiles (bin, "*.dll"))
				File.Copy (f, Path.Combine (Root, Path.GetFileName (f)));
			File.Copy (Path.Combine (bin, "RalviVio.exe"), Path.Combine (Root, "RalviVio.exe"));
			File.WriteAllText (Path.Combine (Root, "RalviVio.exe.config"), "<configuration><appSettings><add key=\"DeviceName\" value=\"" + device + "\"/><add key=\"LogLevel\" value=\"Info\"/></appSettings></configuration>");
			global::RalviVio.RalviVio s = new global::RalviVio.RalviVio ();
			s.ListenOn = new ListenOn[] { MsgSvcFixture.Listener (TextPort, "none"), MsgSvcFixture.Listener (BinPort, key) };
			s.AutoDiscover = udpPort != 0;
			s.DiscoverOn[0].Port = s.DiscoverableOn[0].Port = udpPort;
			if (key != null)
				s.DiscoverOn[0].EncryptionKey = s.DiscoverableOn[0].EncryptionKey = key;
			s.DiscoverOn[0].MulticastAddress = s.DiscoverableOn[0].MulticastAddress = IPAddress.Parse ("127.255.255.255");
			XmlDocument doc = new XmlDocument ();
			XmlExporter.ExportToXmlNode (doc, "settings", s);
			doc.Save (Path.Combine (Root, "RalviVio.settings.xml"));
			if (start)
				Start ();
		}

		public void Start ()
		{
			ProcessStartInfo psi = new ProcessStartInfo ("mono", "RalviVio.exe -service");
			psi.WorkingDirectory = Root;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = psi.RedirectStandardError = true;
			process = Process.Start (psi);
			process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine (e.Data); };
			process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine (e.Data); };
			process.BeginOutputReadLine ();
			process.BeginErrorReadLine ();
			for (int i = 0; i < 200 && !process.HasExited; i++)
			{
				try
				{
					new TcpClient ("127.0.0.1", TextPort).Close ();
					return;
				}
				catch (SocketException)
				{
					Thread.Sleep (100);
				}
			}
			throw new TimeoutException (Device + " did not start: " + Output);
		}

		public string Output
		{
			get { lock (output) return output.ToString (); }
		}

		private string SettingsFile (string name)
		{
			return Path.Combine (Root, "Settings", Uri.EscapeDataString (name) + ".xml");
		}

		/// <summary>The stored settings of that name, or null.</summary>
		public object ReadSettings (string name)
		{
			try
			{
				return XmlBuilder.BuildFromXmlString (null, File.ReadAllText (SettingsFile (name)));
			}
			catch (IOException)
			{
				return null;
			}
		}

		/// <summary>An edit of the settings store from outside the service.</summary>
		public void WriteSettings (string name, object settings)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (SettingsFile (name)));
			File.WriteAllText (SettingsFile (name), XmlExporter.ExportToXmlString ("settings", settings));
		}

		public NetworkSettings Network
		{
			get { return ReadSettings (NetworkSettingsManager.NetworkSettingsName) as NetworkSettings; }
		}

		/// <summary>SIGTERM: the service stops as after Ctrl+C, writing its in-memory messages to disk.</summary>
		public void Terminate ()
		{
			Process.Start ("kill", "-TERM " + process.Id).WaitForExit ();
			Assert.True (process.WaitForExit (20000), Output);
		}

		public void Stop ()
		{
			if (process == null)
				return;
			if (!process.HasExited)
				process.Kill ();
			process.WaitForExit (10000);
		}

		public void Dispose ()
		{
			Stop ();
			try
			{
				Directory.Delete (Root, true);
			}
			catch (IOException)
			{
			}
		}

		/// <summary>Polls until the condition holds (true) or the seconds pass (false).</summary>
		public static bool WaitUntil (Func<bool> condition, int seconds)
		{
			for (DateTime end = DateTime.UtcNow.AddSeconds (seconds); DateTime.UtcNow < end; Thread.Sleep (250))
			{
				try
				{
					if (condition ())
						return true;
				}
				catch (Exception)
				{
				}
			}
			return false;
		}
	}

	public class MsgSvcNetworkTests
	{
		private static DestinationRouteEntry Route (DeviceEntry from, string to)
		{
			DestinationEntry d = from == null ? null : from.FindDestination (to);
			return d == null || d.Routes.Length == 0 ? null : d.Routes[0];
		}

		[Fact]
		public void NetworkSettingsGetThisDeviceAndTakeOutsideEdits ()
		{
			using (ChildService a = new ChildService ("DevA", 0))
			{
				Assert.True (ChildService.WaitUntil (() => a.Network.FindDevice ("DevA") != null, 20), a.Output);
				Assert.True (ChildService.WaitUntil (() => a.ReadSettings (NetworkSettingsManager.MessageServiceSettingsName) is MessageServiceSettings, 10), a.Output);
				NetworkSettings edit = new NetworkSettings ();
				edit.FindDevice ("Other", true).FindDestination ("DevA", true).Routes = new DestinationRouteEntry[] { new DestinationRouteEntry (TcpIpTransit.CreateFromConnectionString ("127.0.0.1:1")) };
				a.WriteSettings (NetworkSettingsManager.NetworkSettingsName, edit);
				Assert.True (ChildService.WaitUntil (() => a.Network.FindDevice ("DevA") != null && Route (a.Network.FindDevice ("Other"), "DevA") != null, 20), a.Output);
			}
		}

		private static string Msg (string box, string device)
		{
			return "<message><to postbox=\"" + box + "\">" + device + "</to><data content-type=\"x\">fwd</data><from/></message>";
		}

		/// <summary>Sends the message into the service's In and waits up to a minute for it in the box of the other.</summary>
		private static string Forward (ChildService from, string xml, ChildService to, string box)
		{
			string got = null;
			using (TextClient c = new TextClient (from.TextPort))
				Assert.Equal ("Ok", c.SendToIn (xml));
			using (TextClient c = new TextClient (to.TextPort))
				ChildService.WaitUntil (() => (got = c.Extract (box)) != null, 60);
			Assert.True (got != null, from.Output + to.Output);
			return got;
		}

		[Fact]
		public void ResolveRoutesForwardBothWaysAndReportAvailability ()
		{
			using (ChildService a = new ChildService ("ResA", 0, false))
			using (ChildService b = new ChildService ("ResB", 0, false))
			{
				NetworkSettings net = new NetworkSettings ();
				DestinationRouteEntry ab = new DestinationRouteEntry (TcpIpTransit.CreateFromConnectionString ("127.0.0.1:" + b.BinPort));
				DestinationRouteEntry ba = new DestinationRouteEntry (TcpIpTransit.CreateFromConnectionString ("127.0.0.1:" + a.BinPort));
				net.FindDevice ("ResA", true).FindDestination ("ResB", true).Routes = new DestinationRouteEntry[] { ab };
				net.FindDevice ("ResB", true).FindDestination ("ResA", true).Routes = new DestinationRouteEntry[] { ba };
				a.WriteSettings (NetworkSettingsManager.NetworkSettingsName, net);
				b.WriteSettings (NetworkSettingsManager.NetworkSettingsName, net);
				a.Start ();
				b.Start ();
				Forward (a, Msg ("Res/Box", "<device protocol=\"resolve\">ResB</device>"), b, "Res/Box");
				Forward (b, Msg ("Res/Box", "<device protocol=\"resolve\">ResA</device>"), a, "Res/Box");
				Forward (a, Msg ("Res/All", "<device protocol=\"resolve\">*</device>"), b, "Res/All");
				Forward (a, Msg ("Res/Self", "<device protocol=\"resolve\">ResA</device>"), a, "Res/Self");
				foreach (ChildService svc in new ChildService[] { a, b })
				{
					using (MessageManager m = new MessageManager ("127.0.0.1:" + svc.BinPort, null))
					{
						ServerInfo info = null;
						Assert.True (ChildService.WaitUntil (() => (info = m.GetInfo ()).AvailableRoutes.Length == 2, 30), svc.Output);
						Assert.Equal (new Guid[] { ab.RouteId, ba.RouteId }.OrderBy (g => g), info.AvailableRoutes.Select (r => r.RouteId).OrderBy (g => g));
						string other = svc == a ? "ResB" : "ResA";
						Assert.Equal (new string[] { other }, info.ReachableDevices);
						Assert.Equal (new string[] { other }, info.ReachableByDevices);
					}
				}
			}
		}

		[Fact]
		public void TcpIpTransitForwardsBothWaysAndItsQueueResumesAfterARestart ()
		{
			using (ChildService b = new ChildService ("QueB", 0))
			using (ChildService a = new ChildService ("QueA", 0))
			{
				Forward (b, Msg ("Que/Box", "<device protocol=\"tcpip\">127.0.0.1:" + a.BinPort + "</device>"), a, "Que/Box");
				b.Stop ();
				string queue = "1 @ Protocol/Tcpip/Queues/127.0.0.1:" + b.BinPort;
				using (TextClient c = new TextClient (a.TextPort))
				{
					c.SendToIn (Msg ("Que/Box", "<device protocol=\"tcpip\">127.0.0.1:" + b.BinPort + "</device>"));
					Assert.True (ChildService.WaitUntil (() => c.List ().Contains (queue), 20), a.Output);
				}
				a.Terminate ();
				b.Start ();
				a.Start ();
				using (TextClient c = new TextClient (b.TextPort))
					Assert.True (ChildService.WaitUntil (() => c.Extract ("Que/Box") != null, 60), a.Output + b.Output);
			}
		}

		[Fact]
		public void RegisteredResolveNameReachesItsPostBoxAlsoFromAnotherDevice ()
		{
			using (ChildService a = new ChildService ("RegA", 0, false))
			using (ChildService b = new ChildService ("RegB", 0))
			{
				using (MessageManager m = new MessageManager ("127.0.0.1:" + b.BinPort, null))
					m.RegisterResolve ("MyApp", "Apps/MyApp/In");
				Assert.True (ChildService.WaitUntil (() => b.Network.FindDevice ("RegB").GlobalResolves[0].DestinationPostBox == "Apps/MyApp/In", 20), b.Output);
				Forward (b, Msg (PostBoxName.ResolvePostBox ("MyApp"), ""), b, "Apps/MyApp/In");
				// B's network settings, with a route from A, are A's too (as a settings replication would bring them)
				NetworkSettings net = b.Network;
				net.FindDevice ("RegA", true).FindDestination ("RegB", true).Routes = new DestinationRouteEntry[] { new DestinationRouteEntry (TcpIpTransit.CreateFromConnectionString ("127.0.0.1:" + b.BinPort)) };
				a.WriteSettings (NetworkSettingsManager.NetworkSettingsName, net);
				a.Start ();
				Forward (a, Msg (PostBoxName.ResolvePostBox ("MyApp"), ""), b, "Apps/MyApp/In");
			}
		}

		[Fact]
		public void AutoDiscoverFindsTheOtherServiceAsADestination ()
		{
			int udp = MsgSvcFixture.FreePort ();
			using (ChildService a = new ChildService ("DiscA", udp))
			using (ChildService b = new ChildService ("DiscB", udp))
			{
				Assert.True (ChildService.WaitUntil (() => Route (a.Network.FindDevice ("DiscA"), "DiscB") != null && Route (b.Network.FindDevice ("DiscB"), "DiscA") != null, 60), a.Output + b.Output);
				Assert.Equal ("127.0.0.1:" + b.BinPort, ((TcpIpTransit) Route (a.Network.FindDevice ("DiscA"), "DiscB").Transit).ConnectionString);
				Assert.Equal ("127.0.0.1:" + a.BinPort, ((TcpIpTransit) Route (b.Network.FindDevice ("DiscB"), "DiscA").Transit).ConnectionString);
			}
		}

		[Fact]
		public void AutoDiscoverKeepsTheKeyOfAnEncryptedServiceForItsRoute ()
		{
			int udp = MsgSvcFixture.FreePort ();
			string key = Convert.ToBase64String (Encoding.ASCII.GetBytes ("a key of our own"));
			using (ChildService a = new ChildService ("KeyA", udp, true, key))
			using (ChildService b = new ChildService ("KeyB", udp, true, key))
			{
				Assert.True (ChildService.WaitUntil (() => Route (a.Network.FindDevice ("KeyA"), "KeyB") != null, 60), a.Output + b.Output);
				Guid routeId = Route (a.Network.FindDevice ("KeyA"), "KeyB").RouteId;
				Assert.True (ChildService.WaitUntil (() => EPO.Framework.Messaging.Encryption.Configuration.KeyToString (((MessageServiceSettings) a.ReadSettings (NetworkSettingsManager.MessageServiceSettingsName)).GetRouteEncryptionKey (routeId)) == key, 10), a.Output);
				Forward (a, Msg ("Key/Box", "<device protocol=\"resolve\">KeyB</device>"), b, "Key/Box");
				// processed again (when the saved settings are read back, and each cycle) the service matches its route: no second one
				Assert.False (ChildService.WaitUntil (() => a.Network.FindDevice ("KeyA").FindDestination ("KeyB").Routes.Length != 1, 10), a.Output);
			}
		}
	}

	public class MsgSvcQuotaTests : IClassFixture<MsgSvcFixture>
	{
		private readonly MsgSvcFixture svc;

		public MsgSvcQuotaTests (MsgSvcFixture svc)
		{
			this.svc = svc;
		}

		[Fact]
		public void QuotaDropsTheOldestMessagesBeforeABinaryStore ()
		{
			PostBoxManager pbm = (PostBoxManager) typeof (global::RalviVio.RalviVio).GetField ("pbm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue (svc.Service);
			MessageServiceSettings mss = new MessageServiceSettings ();
			mss.MaximumPostBoxesSize = 3000;
			SettingsManager.UpdateSettings (SettingsManager.Get (NetworkSettingsManager.MessageServiceSettingsName), mss, false);
			Assert.True (ChildService.WaitUntil (() => pbm.NetworkManager.MaximumPostBoxesSize == 3000, 10));
			Func<string, string> msg = n => "<message><to postbox=\"Quota/Box\"/><data content-type=\"x\">" + n + new string ('q', 900) + "</data><from/></message>";
			using (TextClient c = new TextClient (svc.Port))
			{
				c.Store ("Quota/Box", msg ("1"));
				c.Store ("Quota/Box", msg ("2"));
				using (MessageManager m = new MessageManager ("127.0.0.1:" + svc.EncryptedPort, null))
					m.Store (new Message (msg ("3")), "Quota/Box");
				Assert.Contains (">2q", c.Extract ("Quota/Box"));
				Assert.Contains (">3q", c.Extract ("Quota/Box"));
				Assert.Null (c.Extract ("Quota/Box"));
			}
		}

		[Fact]
		public void ResolveManagerDisposeStopsGlobalAndDiscoveredResolves ()
		{
			PostBoxManager pbm = (PostBoxManager) typeof (global::RalviVio.RalviVio).GetField ("pbm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue (svc.Service);
			NetworkSettings net = new NetworkSettings ();
			DeviceEntry me = net.FindDevice (EPOApp.DeviceName, true);
			me.FullDnsName = "x";
			me.GlobalResolves = new GlobalResolveEntry[] { new GlobalResolveEntry ("Global", "Global/In") };
			SettingsManager.UpdateSettings (SettingsManager.Get (NetworkSettingsManager.NetworkSettingsName), net, false);
			// the service's own resolve manager has taken the change, so it reaches the new one only through its constructor
			Assert.True (ChildService.WaitUntil (() => pbm.GetAllPostBoxes ().Cast<PostBox> ().Any (b => b.Name == PostBoxName.ResolvePostBox ("Global")), 10));
			ResolveManager rm = new ResolveManager (pbm);
			MessageRoute route = new MessageRoute ();
			route.Add (new ResolveTransit ("Other"));
			rm.SetAutoDiscoveredSettingsManagers (route);
			System.Collections.Hashtable handlers = (System.Collections.Hashtable) typeof (ResolveManager).GetField ("installedResolveHandlersByLowerName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue (rm);
			Assert.True (handlers.Contains ("global") && handlers.Contains ("settingsmanager"));
			rm.Dispose ();
			Assert.Empty (handlers);
		}
	}

	public class MsgSvcNetworkRuleTests
	{
		[Fact]
		public void PlanningTakesTheCheapestAvailableEnabledRoute ()
		{
			string oldRoot = EPOApp.ApplicationRootPath, oldName = EPOApp.DeviceName;
			EPOApp.DeviceName = "PlanMe";
			EPOApp.ApplicationRootPath = Path.Combine (Path.GetTempPath (), "msgsvc-plan-" + Guid.NewGuid ().ToString ("N"));
			NetworkManager nm = null;
			try
			{
				string me = EPOApp.DeviceName;
				NetworkSettings net = new NetworkSettings ();
				DeviceEntry self = net.FindDevice (me, true);
				self.FullDnsName = "x";
				DestinationRouteEntry direct = new DestinationRouteEntry (TcpIpTransit.CreateFromConnectionString ("127.0.0.1:1"));
				DestinationRouteEntry toY = new DestinationRouteEntry (TcpIpTransit.CreateFromConnectionString ("127.0.0.1:2"));
				DestinationRouteEntry yToX = new DestinationRouteEntry (TcpIpTransit.CreateFromConnectionString ("127.0.0.1:3"));
				DestinationRouteEntry off = new DestinationRouteEntry (TcpIpTransit.CreateFromConnectionString ("127.0.0.1:4"));
				toY.Cost = yToX.Cost = 10;
				off.Enabled = false;
				self.FindDestination ("X", true).Routes = new DestinationRouteEntry[] { direct };
				self.FindDestination ("Y", true).Routes = new DestinationRouteEntry[] { toY };
				self.FindDestination ("Z", true).Routes = new DestinationRouteEntry[] { off };
				net.FindDevice ("Y", true).FindDestination ("X", true).Routes = new DestinationRouteEntry[] { yToX };
				SettingsManager.UpdateSettings (SettingsManager.Get (NetworkSettingsManager.NetworkSettingsName), net, false);
				nm = new NetworkManager (null, new MessageServicesLocatorSettings[0]);

				PlannedRoute r = nm.GetPlannedRouteTo ("X");
				Assert.Equal (new string[] { "Y", "X" }, Array.ConvertAll (r.Route, h => h.Device));
				Assert.Empty (nm.GetPlannedRouteTo (me).Route);
				Assert.Null (nm.GetPlannedRouteTo ("Z"));
				Assert.False (nm.GetEnabled (off.Transit, null));
				Assert.True (nm.GetEnabled (direct.Transit, null));

				nm.SetRouteAvailable (toY.RouteId, DateTime.UtcNow, false);
				Assert.Equal (direct.RouteId, nm.GetPlannedRouteTo ("X").Route[0].RouteEntry.RouteId);
				Assert.False (nm.GetRouteAvailable (toY.RouteId));
				string[] reachable, reachableBy;
				nm.GetReachableDevices (null, new ServerRouteInfo[] { new ServerRouteInfo (direct.RouteId, DateTime.UtcNow), new ServerRouteInfo (yToX.RouteId, DateTime.UtcNow) }, out reachable, out reachableBy);
				Assert.Equal (new string[] { "Y" }, reachable);
				Assert.Empty (reachableBy);
			}
			finally
			{
				if (nm != null)
					nm.Dispose ();
				EPOApp.ApplicationRootPath = oldRoot;
				EPOApp.DeviceName = oldName;
			}
		}

		[Fact]
		public void AvailabilityKeepsOurOwnStateElseTheNewestPublished ()
		{
			Guid ours = Guid.NewGuid (), theirs = Guid.NewGuid ();
			DateTime t = DateTime.UtcNow;
			NetworkAvailabilityBuilder b = new NetworkAvailabilityBuilder ();
			Assert.True (b.IsEmpty);
			b.ProcessUnavailable (new ServerRouteInfo (ours, t));
			b.ProcessAvailable (new ServerRouteInfo[] { new ServerRouteInfo (ours, t.AddHours (1)), new ServerRouteInfo (theirs, t) }, null);
			b.ProcessAvailable (null, new ServerRouteInfo[] { new ServerRouteInfo (theirs, t.AddSeconds (1)) });
			b.ProcessAvailable (new ServerRouteInfo[] { new ServerRouteInfo (theirs, t.AddSeconds (-1)) }, null);
			ServerRouteInfo[] available, unavailable;
			b.Finish (out available, out unavailable);
			Assert.Empty (available);
			Assert.Equal (new Guid[] { ours, theirs }, Array.ConvertAll (unavailable, i => i.RouteId).OrderBy (g => g == theirs));
		}
	}
}
