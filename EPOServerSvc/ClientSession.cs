/*
 * Represents one client's server session. ClaimEPoints collects client configuration items from
 * the server plugins, works out an ePoint cost for the principal and claims that cost from a pool.
 * The claim result gates the plugin lists, the plugin factory XML and the principal:
 * CheckEPointsOk throws until a claim has succeeded. SessionClosed takes the same lock as
 * ClaimEPoints, disposes the pool and clears the gate, so the gated members throw again
 * afterwards. Per-user session settings are stored as XML files named after the escaped user name
 * in the server's client state directory.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Principal;
using System.Xml;
using EPO.Framework;
using EPO.Framework.Plugins;
using EPO.Framework.Objects;
using EPO.Interfaces.Server;
using EPO.Interfaces.Security;
using EPO.Interfaces.EPointManager;

namespace EPOServerSvc
{

	public class EPOServerClientSession : EPOMBRObject, IEPOServerClientSession
	{

		private string loginWarning;

		private IPrincipal principal;
		private IEPOServer epoServer = null;
		private UserPasswordHolder userPasswordHolder = null;

		object ePointPoolLock = new object();
		IEPointPool ePointPool = null;
		bool ePointsOk = false;
		bool connectionFinished = false;
		ClientConfigurationItem[] clientConfigurationItems = new ClientConfigurationItem[0];

		public EPOServerClientSession( IEPOServer epoServer, IPrincipal principal, UserPasswordHolder userPasswordHolder, string loginWarning )
		{
			this.epoServer = epoServer;
			this.principal = principal;
			this.loginWarning = loginWarning;
			this.userPasswordHolder = userPasswordHolder;
		}

		/// <summary>
		/// Empties the configuration items before throwing, so a failed claim leaves no plugin
		/// factory XML for later reads.
		/// </summary>
		private void CheckEPointsOk()
		{
			if (!ePointsOk)
			{
				clientConfigurationItems = new ClientConfigurationItem[0];
				throw new ApplicationException(Localize.User_InsufficientEPoints);
			}
		}

		public void ClaimEPoints(EPO.Interfaces.Server.LoginOptions options, bool isLocal, string poolName)
		{
			lock (this.ePointPoolLock)
			{
				// The pool is created only on the first claim and reused by later claims in the
				// same session.
				if (this.ePointPool == null)
				{
					this.ePointPool = EPointManager.CreatePool(poolName);
				}

				ArrayList collectedClientConfig = new ArrayList();
				foreach (IProvideClientConfigurationItems clientConfigProvider in EPOApp.FindPlugins(PluginLocations.ServerGlobal | PluginLocations.ServerUser, typeof(IProvideClientConfigurationItems)))
				{
					ClientConfigurationItem[] items = clientConfigProvider.GetClientConfiguration();
					if (items != null)
					{
						collectedClientConfig.AddRange(items);
					}
				}
				// Orders the merged items from all providers by the items' own comparison, so the
				// factory XML array has a stable order.
				collectedClientConfig.Sort();
				this.clientConfigurationItems = (ClientConfigurationItem[])collectedClientConfig.ToArray(typeof(ClientConfigurationItem));

				// An explicit cost in the options wins, and roles are not consulted; for example,
				// an EPointCost of 5 claims exactly 5.
				int epointCost = -1;
				if (options.EPointCost != null)
				{
					epointCost = options.EPointCost.Value;
				}
				else
				{
					EPOintCalculationContext context = new EPOintCalculationContext(this.principal);

					EPOServerSvc epoServerSvc = EPOServerSvc.RunningInstance;
					// With no running service instance, no role adds to the context, so the cost
					// is whatever the context reports unchanged.
					if (epoServerSvc != null)
					{
						foreach (Role role in epoServerSvc.InstalledRoles)
						{
							if (role.HasUserRole(context.Principal))
							{
								role.CalculateEPoints(context);
							}
						}
					}

					epointCost = context.EPOintsNeeded;
				}
				EPO.Framework.EPOApp.LogI("{0} epoints requested for client {1}", epointCost, this.principal.Identity.Name);
				this.ePointPool.Info = string.Format("{0} {1}", options.ClientName, this.principal.Identity.Name);
				// FinishUpdating sits in a finally block, so the pool leaves its updating state
				// even when Claim throws.
				this.ePointPool.StartUpdating();
				try
				{
					this.ePointsOk = this.ePointPool.Claim(epointCost);
				}
				finally
				{
					this.ePointPool.FinishUpdating();
				}

				// Only local clients get a second claim attempt, against a separately named pool;
				// remote clients just get an error logged.
				if (!ePointsOk)
				{
					if (isLocal)
					{
						// fall back to mini-epo
						this.ePointPool = EPointManager.CreatePool("EPOLight");
						this.ePointPool.Info = string.Format("{0} {1}", options.ClientName, this.principal.Identity.Name);

						this.ePointPool.StartUpdating();
						try
						{
							this.ePointsOk = this.ePointPool.Claim(epointCost);
						}
						finally
						{
							this.ePointPool.FinishUpdating();
						}
					}
					else
					{
						EPO.Framework.EPOApp.LogE("Insufficient ePoints in licenses to allow client {0} to connect", this.principal.Identity);
					}
				}
				// Throws here when both attempts failed, so a caller of ClaimEPoints either gets a
				// usable session or an exception.
				CheckEPointsOk();
				bool isTimedLicense = EPointManager.Instance.EnterpriseCheck();
			}
		}

		public string LoginWarning
		{
			get { return loginWarning; }
		}

		/// <summary>
		/// connectionFinished is set only when a pool existed; a second call finds the pool null
		/// and logs nothing.
		/// </summary>
		public void SessionClosed()
		{
			lock( this.ePointPoolLock )
			{
				this.ePointsOk = false;
				this.clientConfigurationItems = new ClientConfigurationItem[0];
				if (this.ePointPool != null)
				{
					int epointsUsed = this.ePointPool.EPointsUsed;
					this.ePointPool.Dispose();
					this.ePointPool = null;
					this.connectionFinished = true;

					EPO.Framework.EPOApp.LogI("Session for user {0} closed, {1} epoints released", this.principal.Identity.Name, epointsUsed);
				}

				this.epoServer = null;
			}
		}

		public string[] ClientPluginFactoriesInXml
		{
			get 
			{
				this.CheckEPointsOk();

				string[] pluginsInXml = new string[this.clientConfigurationItems.Length];
				for (int i = 0; i < pluginsInXml.Length; i++)
				{
					pluginsInXml[i] = this.clientConfigurationItems[i].GetClientPluginAsXml();
				}
				return pluginsInXml;
			}
		}

		static string EscapeUserNameToFileName(string userName)
		{
			return userName.
				Replace(':', '_').
				Replace('?', '_').
				Replace('*', '_').
				Replace('/', '_').
				Replace('\\', '_').
				Replace('|', '_').
				Replace('>', '_').
				Replace('<', '_').
				Replace('@', '_').
				Replace('%', '_').
				Replace('.', '_');
		}

		public string[] LoadSessionSettingsAsXml()
		{
			EPOServerSvc epoSvc = EPOServerSvc.RunningInstance;
			if (epoSvc == null)
			{
				throw new ObjectDisposedException("The server is starting up or shutting down...");
			}

			// If the user has no file of their own, the shared "DefaultUserProfile" file is tried;
			// if neither exists, an empty array is returned.
			string baseStateDir = EPOApp.ExpandFileName(epoSvc.ClientStateDirectory);
			string filename = EscapeUserNameToFileName(this.principal.Identity.Name);
			string filenameInPath = EPOApp.CombinePaths(baseStateDir, filename);
			if (!File.Exists(filenameInPath))
			{
				// Try the default user profile instead...
				filenameInPath = EPOApp.CombinePaths(baseStateDir, "DefaultUserProfile");
			}
			if (File.Exists(filenameInPath)) 
			{
				XmlDocument doc = new XmlDocument();
				// Clearing the resolver stops the load from fetching external DTDs or entities
				// referenced by the file.
				doc.XmlResolver = null;
				doc.Load(filenameInPath);

				return (string[])XmlBuilder.BuildFromXml(null, doc.DocumentElement);
			}
			return new string[0];

		}

		/// <summary>
		/// Creates the state directory on first use and overwrites any earlier file for this user;
		/// the shared default profile is never written here.
		/// </summary>
		public void PersistSessionSettingsAsXml(string[] settings)
		{
			EPOServerSvc epoSvc = EPOServerSvc.RunningInstance;
			if (epoSvc == null)
			{
				throw new ObjectDisposedException("The server is starting up or shutting down...");
			}

			string baseStateDir = EPOApp.ExpandFileName(epoSvc.ClientStateDirectory);
			if (!Directory.Exists(baseStateDir))
			{
				Directory.CreateDirectory(baseStateDir);
			}

			string filename = EscapeUserNameToFileName(this.principal.Identity.Name);
			string filenameInPath = EPOApp.CombinePaths(baseStateDir, filename);

			XmlDocument doc = new XmlDocument();
			XmlExporter.ExportToXmlNode(doc, "ClientSession", settings);
			doc.Save(filenameInPath);
		}

		public object[] GlobalServerPlugins
		{
			get
			{
				this.CheckEPointsOk();

				PluginLocatorByLocation locator = new PluginLocatorByLocation(PluginLocations.ServerGlobal, true);
				ArrayList plugins = new ArrayList(EPOApp.FindPlugins(locator));

				// add ourselves...
				if (epoServer != null)
					plugins.Add(epoServer);

				// only return items that have real-distributed-object support
				for (int i = plugins.Count - 1; i >= 0; i--)
				{
					// Walking backwards keeps RemoveAt from shifting items that are still to be
					// checked; only remotable objects and the server itself stay.
					if (!(plugins[i] is MarshalByRefObject) && !(plugins[i] is IEPOServer))
					{
						plugins.RemoveAt(i);
					}
				}
				return plugins.ToArray();
			}
		}

		/// <summary>
		/// Same filter as GlobalServerPlugins, but the server itself is not added to this list.
		/// </summary>
		public object[] UserServerPlugins
		{
			get 
			{
				this.CheckEPointsOk();

				PluginLocatorByLocation locator = new PluginLocatorByLocation(PluginLocations.ServerUser, true);
				ArrayList plugins = new ArrayList(EPOApp.FindPlugins(locator));
				// only return items that have real-distributed-object support
				for (int i = plugins.Count - 1; i >= 0; i--)
				{
					if (!(plugins[i] is MarshalByRefObject) && !(plugins[i] is IEPOServer))
					{
						plugins.RemoveAt(i);
					}
				}
				return plugins.ToArray();
			}
		}

		public IPrincipal Principal
		{
			get
			{
				this.CheckEPointsOk();
				return this.principal;
			}
		}

		/// <summary>
		/// Not gated by the ePoint check, so this works before a claim and after the session
		/// closed.
		/// </summary>
		public bool IsEmergencyLogon
		{
			get { return this.userPasswordHolder.EmergencyLogin; }
		}

		/// <summary>
		/// Becomes true only when SessionClosed released a pool, so a session that never claimed
		/// stays false.
		/// </summary>
		public bool ConnectionFinished
		{
			get { return this.connectionFinished; }
		}
	}
}
