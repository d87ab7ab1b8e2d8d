// EPO server (003): the host as a process, login branches, the session, the SQL plug-in, connection-closed events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Security;
using System.Security.Principal;
using System.Threading;
using EPO.Database.Sql;
using EPO.Database.Sql.Plugin;
using EPO.Framework;
using EPO.Framework.Actions;
using EPO.Framework.Plugins;
using EPO.Framework.Remoting;
using EPO.Framework.Security;
using EPO.Interfaces.Security;
using EPO.Interfaces.Server;
using EPOServerSvc;
using FirebirdSql.Data.FirebirdClient;
using Xunit;
using Svc = EPOServerSvc.EPOServerSvc;

public class ServerTests
{
	[Serializable] public class AddAction : EPOAction { public int A, B; public override object Execute() { return A + B; } }
	[Serializable] public class FailAction : EPOAction { public override object Execute() { throw new InvalidOperationException("boom"); } }
	[Serializable] public class SlowAction : EPOAction { public override object Execute() { Thread.Sleep(1000); return "done"; } }

	static readonly string[] Accounts = { "alice;secret;User" };

	// Login through RemoteEPOServerSvc in this process, as if called by a client at `from` (null: no remote call).
	static EPOLoginFlags Login(ISecurityProvider provider, string password, EPOLoginFlags flags, string from, out Exception error)
	{
		var entry = provider == null ? null : EPOApp.RegisterPlugin(provider);
		var holder = new UserPasswordHolder("alice", password, flags);
		RemotingEnvironments.currentCaller = from == null ? null : new Caller(null, new IPEndPoint(IPAddress.Parse(from), 0), true);
		error = null;
		try { new RemoteEPOServerSvc().Login(holder, 1); }
		catch (Exception e) { error = e; }
		finally { RemotingEnvironments.currentCaller = null; if (entry != null) EPOApp.UnregisterPlugin(entry); }
		return holder.LoginFlags;
	}

	[Fact]
	public void ServerProcessAnswersRemoteClient()
	{
		using (var server = new ServerProcess())
		{
			Assert.Contains("ready: tcp://127.0.0.1:" + server.Port + "/EPOServerSvc", server.ReadyLine);
			var env = new RemotingEnvironment(new Uri("tcp://127.0.0.1:" + server.Port + "/"), false);
			env.Start();
			var s = (IEPOServer)Configuration.Remoting.CreateObject(env, "EPOServerSvc");
			Assert.True(Math.Abs((s.ServerTime - DateTime.Now).TotalMinutes) < 1);
			Assert.Equal(new Version(12, 5, 2, 1), s.VersionNumber);
			Assert.Equal("1-g6e7ac96a4", s.VersionRevision);
			Assert.Null(s.VersionAdditionalInformation);
			Assert.Equal(EPOApp.DeviceName, s.ServerName);
			Assert.Equal(EPOApp.DeviceName, s.GetServerPrincipal().Identity.Name);
			Assert.Equal("User", Assert.Single(s.InstalledRoles).Name);
			Assert.Equal(5, s.Execute(new AddAction { A = 2, B = 3 }));
			Assert.Equal("boom", Assert.Throws<InvalidOperationException>(() => s.Execute(new FailAction())).Message);
			var li = s.ExecuteLong(new SlowAction());
			Assert.False(li.IsCompleted);
			Assert.Equal("done", li.Result);
			Assert.True(li.IsCompleted);
			var refused = Assert.Throws<ApplicationException>(() => s.Login(new UserPasswordHolder("alice", "secret", EPOLoginFlags.None), 9999));
			Assert.Equal(Localize.User_InsufficientEPoints, refused.Message);
			Assert.Throws<SecurityException>(() => s.Login(new UserPasswordHolder("alice", "wrong", EPOLoginFlags.None)));
			env.Stop();
		}
	}

	[Fact]
	public void LoginWhileLoadingGivesLoadingMessage()
	{
		RemoteEPOServerSvc.LoadState = "opening the databases";
		try
		{
			Login(new SettingsSecurityProvider(Accounts, new string[0]), "secret", EPOLoginFlags.None, null, out var error);
			Assert.IsType<ApplicationException>(error);
			Assert.Contains("opening the databases", error.Message);
		}
		finally { RemoteEPOServerSvc.LoadState = null; }
	}

	[Fact]
	public void LoginWithoutSecurityProviderIsRefused()
	{
		Login(null, "secret", EPOLoginFlags.None, null, out var error);
		Assert.Equal("There is no security provider plugin loaded in the server", error.Message);
	}

	[Fact]
	public void LoginWithWrongPasswordIsRefused()
	{
		Login(new SettingsSecurityProvider(Accounts, new string[0]), "wrong", EPOLoginFlags.None, "127.0.0.1", out var error);
		Assert.IsType<SecurityException>(error);
	}

	[Fact]
	public void LocalCallerIsLocalAndMayClaimAdmin()
	{
		var flags = Login(new SettingsSecurityProvider(new string[0], new[] { "User" }), null,
			EPOLoginFlags.OSAdministrator | EPOLoginFlags.UseIntegratedSecurity, "127.0.0.1", out var error);
		Assert.Equal(EPOLoginFlags.OSAdministrator | EPOLoginFlags.UseIntegratedSecurity | EPOLoginFlags.ClientIsLocal | EPOLoginFlags.ClaimAdmin, flags);
		Assert.Equal(Localize.User_InsufficientEPoints, error.Message);
		Login(new SettingsSecurityProvider(new string[0], new[] { "User" }), "x", EPOLoginFlags.ClaimAdmin, "127.0.0.1", out error);
		Assert.Equal("Unknown user or wrong password", Assert.IsType<SecurityException>(error).Message);
	}

	[Fact]
	public void RemoteCallerIsNotLocalWhateverItClaims()
	{
		var flags = Login(new SettingsSecurityProvider(Accounts, new string[0]), "secret", EPOLoginFlags.ClientIsLocal, "192.0.2.7", out var error);
		Assert.Equal(EPOLoginFlags.None, flags);
		Assert.Equal(Localize.User_InsufficientEPoints, error.Message);
		Login(new SettingsSecurityProvider(new string[0], new[] { "User" }), null,
			EPOLoginFlags.ClaimAdmin | EPOLoginFlags.OSAdministrator | EPOLoginFlags.UseIntegratedSecurity, "192.0.2.7", out error);
		Assert.IsType<SecurityException>(error);
	}

	class Watcher : MarshalByRefObject, IEPODatabaseWatcher
	{
		public List<DatabaseChanges> Calls = new List<DatabaseChanges>();
		public void Changed(DatabaseChanges changes) { lock (Calls) Calls.Add(changes); }
	}

	static DatabaseChanges Changes(string table) { var c = new DatabaseChanges(); c[table].MarkAllRecordsAsChanged(); return c; }

	[Fact]
	public void SessionBehindTheLicenceCheck()
	{
		string root = EPOApp.ApplicationRootPath, dir = Path.Combine(Path.GetTempPath(), "eposess-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		EPOApp.ApplicationRootPath = dir;
		var svc = new Svc();
		var host = new Thread(() => svc.Start(new string[0]));
		host.Start();
		try
		{
			while (Svc.RunningInstance == null || RemoteEPOServerSvc.LoadState != null) Thread.Sleep(20);
			var server = new RemoteEPOServerSvc();
			var u = new EPOServerClientSession(server, new EPOPrincipal(new EPOIdentity("u", 1), new string[0]),
				new UserPasswordHolder("u", null, EPOLoginFlags.EmergencyLogin), "password expires soon");
			Assert.Equal("password expires soon", u.LoginWarning);
			Assert.True(u.IsEmergencyLogon);
			u.PersistSessionSettingsAsXml(new[] { "<x/>" });
			Assert.True(File.Exists(Path.Combine(dir, "ClientState", "u")));
			Assert.Equal(new[] { "<x/>" }, u.LoadSessionSettingsAsXml());
			File.Copy(Path.Combine(dir, "ClientState", "u"), Path.Combine(dir, "ClientState", "DefaultUserProfile"));
			var v = new EPOServerClientSession(server, new EPOPrincipal(new EPOIdentity("v", 2), new string[0]), new UserPasswordHolder("v", null, 0), null);
			Assert.Equal(new[] { "<x/>" }, v.LoadSessionSettingsAsXml());

			var error = Assert.Throws<ApplicationException>(() => u.ClaimEPoints(new LoginOptions(), true, "Clients"));
			Assert.Equal(Localize.User_InsufficientEPoints, error.Message);
			Assert.Equal(Localize.User_InsufficientEPoints, Assert.Throws<ApplicationException>(() => u.Principal).Message);
			Assert.Throws<ApplicationException>(() => u.GlobalServerPlugins);
			Assert.Throws<ApplicationException>(() => u.UserServerPlugins);
			Assert.Throws<ApplicationException>(() => u.ClientPluginFactoriesInXml);
			Assert.False(u.ConnectionFinished);
			u.SessionClosed();
			Assert.True(u.ConnectionFinished);

			// the host passes database changes on to the watchers every second
			var provider = (IEPODatabaseProvider)EPOApp.FindPlugin(typeof(IEPODatabaseProvider));
			var w = new Watcher();
			provider.RegisterWatcher(w);
			provider.RegisterChanges(Changes("Orders"));
			for (int i = 0; i < 50 && w.Calls.Count == 0; i++) Thread.Sleep(100);
			Assert.True(Assert.Single(w.Calls)["Orders"].AllRecordsChanged);
		}
		finally
		{
			svc.Stop();
			host.Join();
			EPOApp.ApplicationRootPath = root;
			RemoteEPOServerSvc.LoadState = null;
			Directory.Delete(dir, true);
		}
		Assert.Null(Svc.RunningInstance);
	}

	[Fact]
	public void SqlPluginConnectsByNameAndFiresWatchersOnce()
	{
		string cs1 = TestFirebird.NewDatabase(out var d1), cs2 = TestFirebird.NewDatabase(out var d2);
		FbConnection.CreateDatabase(cs1);
		FbConnection.CreateDatabase(cs2);
		var plugin = new SqlDatabasePlugin(new SqlDatabase(cs1), new Dictionary<string, SqlDatabase> { { "Reports", new SqlDatabase(cs2) } });
		using (var c = plugin.CreateSqlConnection(null))
			Assert.Equal(Path.Combine(d1, "test.fdb"), c.Connection.Database);
		using (var c = plugin.CreateSqlConnection("Reports"))
			Assert.Equal(Path.Combine(d2, "test.fdb"), c.Connection.Database);
		Assert.Equal("Database named nope not found in EPOServerSvc.exe.config",
			Assert.Throws<ApplicationException>(() => plugin.CreateSqlConnection("nope")).Message);
		FbConnection.ClearAllPools();

		Watcher w1 = new Watcher(), w2 = new Watcher();
		plugin.RegisterWatcher(w1);
		plugin.RegisterWatcher(w2);
		Assert.False(plugin.TestFireWatchers());
		plugin.RegisterChanges(Changes("Orders"));
		plugin.RegisterChanges(Changes("Customers"));
		Assert.True(plugin.TestFireWatchers());
		Assert.False(plugin.TestFireWatchers());
		foreach (var w in new[] { w1, w2 })
		{
			var got = Assert.Single(w.Calls);
			Assert.True(got["Orders"].AllRecordsChanged && got["Customers"].AllRecordsChanged);
		}
		plugin.UnRegisterWatcher(w2);
		plugin.UnRegisterWatcher(w2);
		plugin.RegisterChanges(Changes("Orders"));
		Assert.True(plugin.TestFireWatchers());
		Assert.Equal(2, w1.Calls.Count);
		Assert.Single(w2.Calls);
	}

	public class CallerProbe : MarshalByRefObject
	{
		public Caller Seen;
		public readonly ManualResetEvent Closed = new ManualResetEvent(false);
		public bool Call()
		{
			Seen = Configuration.Remoting.FetchCurrentCaller();
			Seen.Environment.ConnectionClosed += c => { if (c == Seen) Closed.Set(); };
			return Seen.ProvidesConnectionClosedEvent && IPAddress.IsLoopback(Seen.CallerIPEndPoint.Address);
		}
	}

	[Fact]
	public void ConnectionClosedIsRaisedOnBothEnds()
	{
		var old = RemotingEnvironment.ClosedAfter;
		RemotingEnvironment.ClosedAfter = TimeSpan.FromSeconds(2);
		var server = new RemotingEnvironment(new Uri("tcp://127.0.0.1:0/"), true);
		server.Start();
		var probe = new CallerProbe();
		string name = "probe" + Guid.NewGuid().ToString("N");
		RemotingServices.Marshal(probe, name);
		try
		{
			var client = new RemotingEnvironment(server.Uri, false);
			client.Start();
			Assert.True(((CallerProbe)Configuration.Remoting.CreateObject(client, name)).Call());
			Assert.Null(Configuration.Remoting.FetchCurrentCaller());
			Assert.False(probe.Closed.WaitOne(3000));   // the client's pings keep the connection open
			client.Stop();
			Assert.True(probe.Closed.WaitOne(5000));

			var clientClosed = new ManualResetEvent(false);
			Configuration.Remoting.ConnectionClosed += c => { if (c.Environment == client) clientClosed.Set(); };
			client.Start();
			Configuration.Remoting.CreateObject(client, name);
			server.Stop();
			Assert.True(clientClosed.WaitOne(5000));
		}
		finally { RemotingServices.Disconnect(probe); server.Stop(); RemotingEnvironment.ClosedAfter = old; }
	}
}

// `mono EPOServerSvc.exe` run from a copy of the test's bin folder, on 127.0.0.1 at a free port, with the one account
// alice/secret in the role User; it is ready once constructed. Dispose ends it and removes the copy.
sealed class ServerProcess : IDisposable
{
	readonly string dir = Path.Combine(Path.GetTempPath(), "eposrv-" + Guid.NewGuid().ToString("N"));
	readonly Process p;
	public readonly int Port = BackEnd.Tests.MsgSvcFixture.FreePort();
	public readonly string ReadyLine;

	public ServerProcess()
	{
		Directory.CreateDirectory(dir);
		string bin = AppDomain.CurrentDomain.BaseDirectory;
		foreach (var f in Directory.GetFiles(bin, "*.dll"))
			File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
		File.Copy(Path.Combine(bin, "EPOServerSvc.exe"), Path.Combine(dir, "EPOServerSvc.exe"));
		File.WriteAllText(Path.Combine(dir, "EPOServerSvc.exe.config"), File.ReadAllText(Path.Combine(bin, "EPOServerSvc.exe.config"))
			.Replace("\"8737\"", "\"" + Port + "\"").Replace("\"0.0.0.0\"", "\"127.0.0.1\""));
		File.WriteAllText(Path.Combine(dir, "EPOServerSvc.settings.xml"), "<settings><Roles><item>User=1</item></Roles><Accounts><item>alice;secret;User</item></Accounts></settings>");
		p = Process.Start(new ProcessStartInfo("mono", "EPOServerSvc.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
		while ((ReadyLine = p.StandardOutput.ReadLine()) != null && !ReadyLine.Contains("ready:")) { }
	}

	public void Dispose() { if (!p.HasExited) p.Kill(); p.WaitForExit(); p.Dispose(); Directory.Delete(dir, true); }
}
