using System;
using System.Collections.Generic;
using System.Runtime.Remoting;

using EPO.Framework;
using EPO.Framework.Application;
using EPO.Framework.Objects;
using EPO.Framework.Plugins;
using EPO.Framework.Remoting;
using EPO.Framework.Security;
using EPO.Database.Sql;
using EPO.Interfaces.Security;
using EPO.Interfaces.EPointManager;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BackEnd.Tests")]

namespace EPOServerSvc
{
	/// <summary>
	/// The EPO server service: publishes a RemoteEPOServerSvc as the remoting object "EPOServerSvc" and hosts
	/// the server's plug-ins (the security provider, the ePoint manager, the SQL databases).
	/// Settings: EPOServerSvc.exe.config gives RemotingPort / RemotingBindTo and the databases (connectionStrings:
	/// "Default" is the default database, every other entry a named one); EPOServerSvc.settings.xml gives the
	/// [Field]s below (ClientStateDirectory, Roles as "name=ePoints", Accounts as "name;password;role,role").
	/// </summary>
	[ShortTypeName("EPOServerSvc")]
	public class EPOServerSvc : ServiceApplication
	{
		private static EPOServerSvc runningInstance;

		private string clientStateDirectory = "ClientState";
		private string[] roles = new string[] { "User=1" };
		private string[] accounts = new string[0];
		private Role[] installedRoles = new Role[0];
		private RemoteEPOServerSvc remoteServer;
		private SqlDatabasePlugin databasePlugin;
		private readonly List<PluginEntry> plugins = new List<PluginEntry>();

		public static int Main(string[] args)
		{
			return new EPOServerSvc().Start(args);
		}

		/// <summary>The running server, null before it started and after it stopped.</summary>
		public static EPOServerSvc RunningInstance
		{
			get { return runningInstance; }
		}

		public override string ServiceComment
		{
			get { return "EPO server: logins, sessions and the database plug-in for the EPO clients"; }
		}

		/// <summary>Folder of the users' session settings.</summary>
		[Field]
		public string ClientStateDirectory
		{
			get { return clientStateDirectory; }
			set { clientStateDirectory = value; }
		}

		[Field]
		public string[] Roles
		{
			get { return roles; }
			set { roles = value; }
		}

		[Field]
		public string[] Accounts
		{
			get { return accounts; }
			set { accounts = value; }
		}

		/// <summary>The roles this server supports.</summary>
		public Role[] InstalledRoles
		{
			get { return installedRoles; }
		}

		protected override void BeforeRun()
		{
			RemoteEPOServerSvc.LoadState = "starting";
			EPOPrincipal.ApplicationPrincipal = new EPOPrincipal(new EPOIdentity(EPOApp.DeviceName, 0), new string[0]);
			List<Role> roleList = new List<Role>();
			List<string> roleNames = new List<string>();
			foreach (string role in roles)
			{
				string[] parts = role.Split('=');
				roleList.Add(new Role(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 0));
				roleNames.Add(parts[0]);
			}
			installedRoles = roleList.ToArray();

			Configuration.Remoting.StartAll();
			remoteServer = new RemoteEPOServerSvc();
			RemotingServices.Marshal(remoteServer, "EPOServerSvc");
			runningInstance = this;

			RemoteEPOServerSvc.LoadState = "loading the plug-ins";
			plugins.Add(EPOApp.RegisterPlugin(new SettingsSecurityProvider(accounts, roleNames.ToArray())));
			plugins.Add(EPOApp.RegisterPlugin(PluginLocations.ServerGlobal, EPointManager.Instance));
			SqlDatabase defaultDatabase = null;
			Dictionary<string, SqlDatabase> namedDatabases = new Dictionary<string, SqlDatabase>();
			foreach (System.Configuration.ConnectionStringSettings cs in System.Configuration.ConfigurationManager.ConnectionStrings)
			{
				if (cs.Name == "Default")
				{
					defaultDatabase = new SqlDatabase(cs.ConnectionString);
				}
				else
				{
					namedDatabases[cs.Name] = new SqlDatabase(cs.ConnectionString);
				}
			}
			databasePlugin = new SqlDatabasePlugin(defaultDatabase, namedDatabases);
			plugins.Add(EPOApp.RegisterPlugin(PluginLocations.ServerGlobal, databasePlugin));
			RemoteEPOServerSvc.LoadState = null;

			foreach (IRemotingEnvironment environment in Configuration.Remoting.Environments)
			{
				if (environment.Uri != null)
				{
					Output.WriteLine("EPO server {0} ready: {1}", SubversionInfo.VersionString, new Uri(environment.Uri, "EPOServerSvc"));
				}
			}
		}

		/// <summary>Passes database changes on to the watchers every second until the service is stopped.</summary>
		protected override object Run()
		{
			while (!QuitWaitHandle.WaitOne(1000))
			{
				databasePlugin.TestFireWatchers();
			}
			return null;
		}

		protected override void AfterRun()
		{
			RemoteEPOServerSvc.LoadState = "stopping";
			runningInstance = null;
			if (remoteServer != null)
			{
				RemotingServices.Disconnect(remoteServer);
			}
			Configuration.Remoting.StopAll();
			foreach (PluginEntry entry in plugins)
			{
				EPOApp.UnregisterPlugin(entry);
			}
			plugins.Clear();
		}
	}
}
