using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;

using EPO.Framework;
using EPO.Framework.Lifetime;
using EPO.Framework.Objects;
using EPO.Framework.Security;
using EPO.Framework.Remoting;
using EPO.Framework.Plugins;
using EPO.Interfaces.Security;
using EPO.Interfaces.WinForms;
using EPO.Interfaces.Server;
using EPO.Interfaces.EPointManager;

namespace BrareTia
{
	public class ClientApplication
	{
		[Localize]
		string txtErrorUnableToConnect = "txtErrorUnableToConnect";
		[Localize]
		string txtSpSettingInitialResources = "txtSpSettingInitialResources";
		[Localize]
		string txtSpConnectionToTheServer = "txtSpConnectionToTheServer";
		[Localize]
		string txtSpSettingUpRemotingEnvironment = "txtSpSettingUpRemotingEnvironment";
		[Localize]
		string txtSpPerformingLogin = "txtSpPerformingLogin";
		[Localize]
		string txtSpLoggedIn = "txtSpLoggedIn";
		[Localize]
		string txtSpAttachingGlobalServerPlugins = "txtSpAttachingGlobalServerPlugins";
		[Localize]
		string txtSpAttachingUserServerPlugins = "txtSpAttachingUserServerPlugins";
		[Localize]
		string txtSpLoadingClientUserProfile = "txtSpLoadingClientUserProfile";
		[Localize]
		string txtSpStartLoadingPlugin = "txtSpStartLoadingPlugin";
		[Localize]
		string txtSpFinishedLoadingPlugin = "txtSpFinishedLoadingPlugin";
		[Localize]
		string txtSpRestoringPreviousState = "txtSpRestoringPreviousState";
		[Localize]
		string txtSpProcessingCmdLineArgs = "txtSpProcessingCmdLineArgs";
		[Localize]
		string txtSpActivatingClient = "txtSpActivatingClient";
		[Localize]
		string txtSpRunning = "txtSpRunning";
		[Localize]
		string txtLoginWarningCaption = "txtLoginWarningCaption";

		public ClientApplication()
		{
			EPOApp.Localize(this);
		}

		private static string PersistLocalSettingsPath
		{
			get
			{
				try
				{
					string localApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					if (localApplicationDataPath != null && localApplicationDataPath != "")
					{
						localApplicationDataPath = EPOApp.ExpandFileName(localApplicationDataPath);
						string result = EPOApp.CombinePaths(localApplicationDataPath, "EPO-Elements");
						if (!Directory.Exists(result))
						{
							Directory.CreateDirectory(result);
						}
						return result;
					}
				}
				catch
				{
				}

				// Local application data could not be used. Just return the current directory
				return EPOApp.ApplicationRootPath;
			}
		}

		private static string PersistLocalSettingsFile
		{
			get
			{
				return EPOApp.CombinePaths(PersistLocalSettingsPath, "ClientSettings.xml");
			}
		}

		private static bool shuttingDown = false;
		private static bool connectionClosed = false;
		private static ReturnCodes returnCode = ReturnCodes.ReturnCodeOperationCancelled;

		private static void DeleteTempEPODirectory()
		{
			string path = EPOApp.ExpandFileName(Path.GetTempPath());
			path = EPOApp.CombinePaths(path, "EPO");

			try
			{
				if (Directory.Exists(path))
				{
					Directory.Delete(path, true);
				}
			}
			catch (Exception ex)
			{
				EPOApp.LogW("Unable to remove directory {0}: {1}", path, ex);
			}
		}

		/// <summary>
		/// Returns a flag, which indicates whether the application is currently shutting down.
		/// </summary>
		public static bool ShuttingDown
		{
			get
			{
				return shuttingDown;
			}
		}

		/// <summary>
		/// Returns a flag, which indicates whether the remoting connection has been closed or not.
		/// </summary>
		public static bool ConnectionClosed
		{
			get
			{
				return connectionClosed;
			}
		}

		class PluginDisposer : IDisposable
		{
			PluginEntry pluginEntry;

			public PluginDisposer(PluginEntry pluginEntry)
			{
				this.pluginEntry = pluginEntry;
			}

			public void Dispose()
			{
				if (pluginEntry != null)
				{
					EPOApp.UnregisterPlugin(pluginEntry);
					pluginEntry = null;
				}
			}
		}

		private static bool watchDogThreadStarted = false;
		private static void KillApplicationThread()
		{
			try
			{
				// Wait at least 10 seconds
				int cnt = 10;
				while (cnt > 0)
				{
					if (ExceptionForm.ExceptionDialogIsShown)
					{
						// Do not count - just wait until dialog is shown - this may take a while for
						// sending the bugreport to the server
						cnt = 10;
					}
					else
					{
						cnt--;
					}

					// Sleep one second each time:
					Thread.Sleep(1000);
				}


				int iReturnCode = (int)returnCode;
				Environment.ExitCode = iReturnCode;
				Environment.Exit(iReturnCode);
				Thread.Sleep(1000);

				// Be brutal if the Exit did not terminate the process.
				try
				{
					System.Diagnostics.Process.GetCurrentProcess().Kill();
				}
				catch
				{
				}
			}
			catch
			{}
		}

		/// <summary>
		/// This function starts a watchdog thread that terminates the application generally.
		/// This is better than relying on Application.Exit() to quit the application properly.
		/// </summary>
		internal static void StartWatchdogThread()
		{
			if (watchDogThreadStarted == true)
			{
				return;
			}

			//Create a thread which will abort hanging threads after the exit program command
			Thread KillApplicationThread = new Thread(ClientApplication.KillApplicationThread);
			KillApplicationThread.IsBackground = true;
			KillApplicationThread.Name = "KillApplicationThread";
			KillApplicationThread.Start();
			watchDogThreadStarted = true;
		}

		private static Image GetImageFromResources(string name)
		{
			Stream imgStream = typeof(ClientApplication).Assembly.GetManifestResourceStream(name);
			return Image.FromStream(imgStream);
		}

		class CoreModuleInfo : ModuleInfo
		{
			Image[] image = new Image[] {
				ClientApplication.GetImageFromResources("BrareTia.Icons.InternalLoading.ico")};

			public override Image Image
			{
				get
				{
					return image[0];
				}
			}

			public override string Description
			{
				get
				{
					return "EPO-Elements " + SubversionInfo.VersionString;
				}
			}
			public override Uri Uri
			{
				get
				{
					return new Uri("http://www.vendor.example");
				}
			}
		}

		/// <summary>
		/// A method that launches the client.
		/// </summary>
		public ReturnCodes Run(string[] args)
		{
			returnCode = ReturnCodes.ReturnCodeError;

			try
			{
				Application.EnableVisualStyles();
				Application.DoEvents();
			}
			catch
			{}

			// This strings contains the connection name provided by the user on the command line
			string connectionName = null;

			// Set this to true while connecting and logging in, so a failure disables the auto-connect
			bool disableLocalLoadingControl = false;

			// Set this to true, if no local server plugin has been found
			bool newLocalClient = false;

			// Set this to true, if a silent recovery has been requested on the command line
			bool silentRecovery = false;

			// Response from the server shown in a temporary dialog
			string loginWarning = null;

			try
			{
				#region Enable exception handler
				AppDomain.CurrentDomain.UnhandledException +=
					new UnhandledExceptionEventHandler(this.CurrentDomain_UnhandledException);

				Application.ThreadException += new ThreadExceptionEventHandler(CustomExceptionHandler.OnThreadException);
				#endregion

				try
				{
					newLocalClient = (EPOApp.FindPlugin(typeof(IEPOServer)) == null);

					// A container for all objects to be disposed when the application exits
					ArrayList cleanupQueue = new ArrayList();
					try
					{
						shuttingDown = false;
						connectionClosed = false;

						IEPOServer server = (IEPOServer)EPOApp.FindPlugin(typeof(IEPOServer));
						bool inFallbackMode = (server != null);

						#region Read Args and process Connection Name when possible
						// Read the last connection info out of the registry:
						ConnectionInfo connectionInfo;

						// ... but only if we did not receive a server name as
						// '-CI', '<Username>','ServerName' option
						bool acceptSavedServerName = true;

						if (args.Length >= 2)
						{
							if (string.Compare(args[0], "-CI", true) == 0)
							{
								// Save the connection name, so it can be stored in the registry later on
								connectionName = args[1].Trim();

								// Read the connection info out of the registry
								connectionInfo = ConnectionInfo.ReadFromRegistry(connectionName);

								if (args.Length >= 3 && !System.Text.RegularExpressions.Regex.IsMatch(args[2], "^(Emergency|SilentRecovery|LoginLocallyIntegrated)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
								{
									// The server was specified after the name. Use it instead
									connectionInfo.Server = args[2].Trim();
									acceptSavedServerName = false;
								}

								// Remove the -CI option with its name (and server)
								int optionLength = acceptSavedServerName ? 2 : 3;
								string[] passargs = new string[args.Length-optionLength];
								Array.Copy(args, optionLength, passargs, 0, passargs.Length);
								args = passargs;
							}
							else
							{
								connectionInfo = ConnectionInfo.ReadFromRegistry(null);
							}
						}
						else
						{
							connectionInfo = ConnectionInfo.ReadFromRegistry(null);
						}

						if (args.Length >= 1)
						{
							if (string.Compare(args[0], "Emergency", true) == 0)
							{
								connectionInfo.EmergencyLogin = true;
								string[] passargs = new string[args.Length-1];
								Array.Copy(args, 1, passargs, 0, passargs.Length);
								args = passargs;
							}
						}

						if (!connectionInfo.IsComplete(newLocalClient))
						{
							// Disable auto-connect since the connectionInfo isn't complete
							connectionInfo.AutoConnect = false;
						}
						#endregion

						#region Show the ServerSelectForm when interactive mode is on
						bool showServerSelectForm = (newLocalClient && (connectionInfo.AutoConnect == false));

						// Always log-in silent as user under the Windows service
						if (args.Length != 0)
						{
							if (string.Compare(args[0], "SilentRecovery", true) == 0)
							{
								silentRecovery = true;

								string[] passargs = new string[args.Length-1];
								Array.Copy(args, 1, passargs, 0, passargs.Length);
								args = passargs;

								showServerSelectForm = false;
							}
						}

						// This is supposed to be the first step in the installation process.
						if (args.Length == 1)
						{
							if (string.Compare(args[0], "LoginLocallyIntegrated", true) == 0)
							{
								args = new string[0];

								connectionInfo = new ConnectionInfo();
								connectionInfo.UseIntegratedSecurity = true;
								connectionInfo.Server = ".";
								connectionInfo.EmergencyLogin = false;
								connectionInfo.AutoConnect = false;
								showServerSelectForm = false;
							}
						}

						if (showServerSelectForm)
						{
							// Create the form in its own scope
							using(ServerSelectForm serverSelectForm = new ServerSelectForm(connectionInfo, acceptSavedServerName))
							{
								if (inFallbackMode)
								{
									serverSelectForm.DisallowServerSelection();
								}
								if (serverSelectForm.ShowDialog() != DialogResult.OK)
								{
									return ReturnCodes.ReturnCodeOperationCancelled;
								}
								else
								{
									connectionInfo = serverSelectForm.GetConnectionInfo();
								}
							}
						}
						#endregion

						// Hint: Since we cannot see any remote errormessages we
						// should call this method after querying the connection
						// from the user

						// Change loacale when it was changed in the ServerSelectForm
						connectionInfo.ActivateLocale();
						EPOApp.Localize(this);

						// Load session settings from local file
						ArrayList persistedSessionSettingsAsXmlList = null;
						#region try
						try
						{
							// Only a silent recovery restores the session settings from the local file.
							if (silentRecovery)
							{
								if (File.Exists(PersistLocalSettingsFile))
								{
									#region try
									try
									{
										XmlDocument xmlDocument = new XmlDocument();
										xmlDocument.XmlResolver = null;
										using(StreamReader reader = new StreamReader(PersistLocalSettingsFile, Encoding.UTF8))
										{
											xmlDocument.Load(reader);
										}

										string[] list = XmlBuilder.BuildFromXml(null, xmlDocument.DocumentElement) as string[];
										if (list != null)
										{
											persistedSessionSettingsAsXmlList = new ArrayList(list);
										}
									}
									#region catch (Exception ex)
									catch (Exception ex)
									{
										if (ExceptionForm.ShowException(DateTime.Now, ex, ExceptionButtons.None) == DialogResult.Abort)
										{
											return ReturnCodes.ReturnCodeError;
										}
									}
									#endregion
									#endregion
								}
							}
						}
						#region catch (Exception ex)
						catch (Exception ex)
						{
							EPOApp.LogE("Error while accessing the local persisted settings file {0}: {1}",
								PersistLocalSettingsFile, ex);
						}
						#endregion
						#endregion

						DeleteTempEPODirectory();

						#region Load the Splash Screen with progress

						PluginEntry localLoadingControlPluginEntry = null;
						ISplashProgress localLoadingControl = FormsApp.SplashProgress;

						if (localLoadingControl == null)
						{
							if (silentRecovery)
							{
								localLoadingControl = SilentSplashControl.Show();
							}
							else
							{
								localLoadingControl = SplashControl.Show();
							}
							if (localLoadingControl != null)
							{
								localLoadingControlPluginEntry = EPOApp.RegisterPlugin(localLoadingControl);

								// Unregister the plugin later on
								cleanupQueue.Add(new PluginDisposer(localLoadingControlPluginEntry));
							}
						}

						localLoadingControl.AddModuleInfo(new CoreModuleInfo());
						localLoadingControl.Text = this.txtSpSettingInitialResources;
						disableLocalLoadingControl = true;
						#endregion

						using(MainForm mainForm = new MainForm())
						{
							cleanupQueue.Add(new PluginDisposer(EPOApp.RegisterPlugin(mainForm)));

							if (inFallbackMode == false)
							{
								// Do not include the user settings here,
								// because they are retrieved by the
								// LoginAndLoadConfig method base Login() below
								try
								{
									localLoadingControl.Text = this.txtSpSettingUpRemotingEnvironment;

									#region Use connectionInfo to override the server URI
									if (connectionInfo.ServerUri != null)
									{
										foreach (IRemotingEnvironment remotingEnvironment in Configuration.Remoting.Environments)
										{
											if (remotingEnvironment.IsStarted == false)
											{
												try
												{
													remotingEnvironment.Uri = connectionInfo.ServerUri;
												}
												catch
												{
												}
											}
										}
									}
									#endregion

									Configuration.Remoting.StartAll();

									localLoadingControl.Text = this.txtSpConnectionToTheServer;
									server = (IEPOServer)Configuration.Remoting.CreateObject(null, "EPOServerSvc");
								}
								#region catch (Exception Ex)
								catch (Exception ex)
								{
									throw new ApplicationException(txtErrorUnableToConnect, ex);
								}
								#endregion

								if (server != null)
								{
									// Register the event
									Configuration.Remoting.ConnectionClosed +=
										new RemotingConnectionClosedHandler(this.Remoting_ConnectionClosed);

									connectionInfo.SaveToRegistry(connectionName);

									mainForm.ShowOptionAutomaticallyConnectToServer();
								}
							}

							if (server == null)
							{
								throw new ApplicationException(txtErrorUnableToConnect);
							}

							cleanupQueue.Add(new KeepAlive(server as IMustBeKeptAlive));

							localLoadingControl.Text = this.txtSpPerformingLogin;
							EPOLoginFlags epoLoginFlags = connectionInfo.LoginFlags;

							IEPOServerClientSession serverSession = null;
							try
							{
								// Eliminate the strange error which comes from the newCMS service
								// "The security token could not be authenticated or authorized."

								serverSession = server.Login(new UserPasswordHolder(
									connectionInfo.LoginNameToUse, connectionInfo.Password,
									epoLoginFlags), 9999);
							}
							catch (Exception)
							{
								serverSession = server.Login(new UserPasswordHolder(
									connectionInfo.LoginNameToUse, connectionInfo.Password,
									epoLoginFlags));
							}

							cleanupQueue.Add(new KeepAlive(serverSession as IMustBeKeptAlive));
							cleanupQueue.Add(new PluginDisposer(EPOApp.RegisterPlugin(serverSession)));

							EPOPrincipal.ApplicationPrincipal = serverSession.Principal as EPOPrincipal;
							EPOPrincipal.CurrentPrincipal     = serverSession.Principal as EPOPrincipal;
							Thread.CurrentPrincipal           = serverSession.Principal;

							localLoadingControl.Text = this.txtSpLoggedIn;

							if (localLoadingControl is SplashControl)
							{
								((SplashControl)localLoadingControl).WaitForPreviousImageToShow();
							}

							// After that, all exceptions go the async catcher form...
							disableLocalLoadingControl = false;

							localLoadingControl.Text = this.txtSpAttachingGlobalServerPlugins;
							foreach (object plugin in serverSession.GlobalServerPlugins)
							{
								cleanupQueue.Add(new KeepAlive(plugin as IMustBeKeptAlive));
								cleanupQueue.Add(new PluginDisposer(EPOApp.RegisterPlugin(PluginLocations.Remote, plugin)));
							}

							localLoadingControl.Text = this.txtSpAttachingUserServerPlugins;
							foreach (object plugin in serverSession.UserServerPlugins)
							{
								cleanupQueue.Add(new KeepAlive(plugin as IMustBeKeptAlive));
								cleanupQueue.Add(new PluginDisposer(EPOApp.RegisterPlugin(PluginLocations.Remote, plugin)));
							}

							// Load the profile information from the server, if not
							// retrieved from the local file already
							if (persistedSessionSettingsAsXmlList == null)
							{
								// Return an empty list if no profiles are stored:
								persistedSessionSettingsAsXmlList = new ArrayList();

								persistedSessionSettingsAsXmlList.AddRange(
									serverSession.LoadSessionSettingsAsXml());
							}

							// *** Load the client profile ***

							ArrayList clientPluginFactories = new ArrayList();

							try
							{
								localLoadingControl.Text = this.txtSpLoadingClientUserProfile;

								// Attach each client plugin on the client
								foreach(string clientUserPlugin in serverSession.ClientPluginFactoriesInXml)
								{
									IPluginFactory pluginFactory = (IPluginFactory)XmlBuilder.BuildFromXmlString(null, clientUserPlugin);
									if (pluginFactory == null)
									{
										string pluginDump = clientUserPlugin;
										if (pluginDump.Length > 80)
										{
											pluginDump = pluginDump.Substring(0, 80) + "...";
										}

										throw new ApplicationException(
											string.Format("Unable to load plugin '{0}'", pluginDump),
											new ApplicationException(string.Format("Plugin equals null '{0}'", clientUserPlugin)));
									}

									localLoadingControl.Text = String.Format(this.txtSpStartLoadingPlugin, pluginFactory.ToString());

									clientPluginFactories.Add(pluginFactory);

									pluginFactory.StartLoad();
								}

								foreach (IPluginFactory pluginFactory in clientPluginFactories)
								{
									localLoadingControl.Text = String.Format(this.txtSpFinishedLoadingPlugin, pluginFactory.ToString());

									pluginFactory.FinishedLoading();
								}

								// Now, we can restore the previous session
								localLoadingControl.Text = this.txtSpRestoringPreviousState;
								foreach(string sessionSettingsXml in persistedSessionSettingsAsXmlList)
								{
									try
									{
										IPersistedPluginLoader pluginLoader = (IPersistedPluginLoader)XmlBuilder.BuildFromXmlString(null, sessionSettingsXml);
										if (pluginLoader != null)
										{
											try
											{
												pluginLoader.Load();
											}
											catch (Exception Ex)
											{
												EPOApp.LogE("Error while restoring the session state {0}: {1}",
													TypeSeeker.GetTypeName(pluginLoader.GetType()), Ex);
											}
										}
									}
									catch (Exception Ex)
									{
										EPOApp.LogE("Error while restoring the session state: {0}", Ex);
									}
								}

								if (args != null && args.Length != 0)
								{
									localLoadingControl.Text = this.txtSpProcessingCmdLineArgs;
									string currentDirectory = EPOApp.ExpandFileName(Directory.GetCurrentDirectory());

									foreach(IWantCommandLineArguments plugin in
										EPOApp.FindPlugins(PluginLocations.Local |
										PluginLocations.Global, typeof(IWantCommandLineArguments)))
									{
										plugin.ProcessCommandLineArguments(currentDirectory, args);
									}
								}

								localLoadingControl.Text = this.txtSpActivatingClient;
								if (localLoadingControl is SplashControl)
								{
									// This statement is *impotant*, since the client window will open in between,
									// covering the splash control often. At first, let the background picture of the
									// SplashControl fully show, then activate the client window and at last
									// close the SplashControl slowly.
									((SplashControl)localLoadingControl).WaitForPreviousImageToShow();
								}

								// Load the login warning
								loginWarning = serverSession.LoginWarning;
								if (loginWarning != null && loginWarning != "")
								{
									if (!connectionInfo.EmergencyLogin)
									{
										// It is ugly to show a messagebox while the splash screen
										// is open. Hide it now.
										localLoadingControl.HideSplashNow();

										MessageBox.Show(null, loginWarning, txtLoginWarningCaption,
											MessageBoxButtons.OK, MessageBoxIcon.Information);
									}
								}

								returnCode = ReturnCodes.ReturnCodeNothingToDo;
								mainForm.ConnectionName = connectionName;

								IEPointManager eManager = (IEPointManager)EPOApp.FindPlugin<IEPointManager>();
								if (eManager != null)
								{
									if (eManager.EnterpriseLicenseInstalled)
									{
										mainForm.Text += " Enterprise";
									}
								}

								mainForm.Show();

								Application.DoEvents();
								mainForm.BringToFront();
								mainForm.Activate();

								Application.DoEvents();

								// Once the wait cursor is removed
								if (localLoadingControlPluginEntry != null)
								{
									EPOApp.UnregisterPlugin(localLoadingControlPluginEntry);
								}

								localLoadingControl.Text = this.txtSpRunning;


								if (localLoadingControl is SplashControl)
								{
									((SplashControl)localLoadingControl).StartHideWithFade();
								}
								else
								{
									localLoadingControl.HideSplashFade();
								}

								localLoadingControl = null;
								disableLocalLoadingControl = false;

								persistedSessionSettingsAsXmlList = null;
								try
								{
									Application.Run(mainForm);
								}
								catch(System.ObjectDisposedException ex)
								{
									if (ex.ObjectName == "MainForm")
									{
										// This happens on very slow machines.
										// DoEvents() are not sufficient to wait for the MainForm
										// to be completely opened. That's why we need to catch this
										// exception.

										// The Application.Run() beneath we cannot be sure that
										// the form is really open.
									}
									else
									{
										throw;
									}
								}
								if (ConnectionClosed == false)
								{
									// Otherwise leave to the code to set the return code
									returnCode = ReturnCodes.ReturnCodeOKWithChanges;
								}

								if (mainForm.HaveReturnCode)
								{
									returnCode = mainForm.ReturnCode;
								}
							}
							finally
							{
								shuttingDown = true;
								MainApplication.UnregisterRunningInstance();

								#region Collect data to be persisted
								// *** Read the persisted settings ***
								if (persistedSessionSettingsAsXmlList == null)
								{
									persistedSessionSettingsAsXmlList = new ArrayList();
									foreach(IPersistablePlugin persistablePlugin in
										EPOApp.FindPlugins(PluginLocations.Local | PluginLocations.Global, typeof(IPersistablePlugin)))
									{
										try
										{
											IPersistedPluginLoader pluginLoader = persistablePlugin.Persist();
											if (pluginLoader != null)
											{
												string persistedXml = XmlExporter.ExportToXmlString("usersettings", pluginLoader);
												persistedSessionSettingsAsXmlList.Add(persistedXml);
											}
										}
										catch (Exception ex)
										{
											EPOApp.LogE("Error while persisting the state for plugin {0}: {1}",
												TypeSeeker.GetTypeName(persistablePlugin.GetType()), ex);
										}
									}
								}

								// Save the session settings to the server
								if (ConnectionClosed == false)
								{
									try
									{
										serverSession.PersistSessionSettingsAsXml((string[])
											persistedSessionSettingsAsXmlList.ToArray(typeof(string)));
										// Avoid clearing the session persistence on the local file by the current code
										persistedSessionSettingsAsXmlList = null;
									}
									catch (Exception ex)
									{
										EPOApp.LogE("Error while persisting the session state to the server: {0}", ex);
									}
								}


								// Save or delete the session settings to/from file
								if (persistedSessionSettingsAsXmlList != null && persistedSessionSettingsAsXmlList.Count > 0)
								{
									try
									{
										using(XmlTextWriter sw = new XmlTextWriter(PersistLocalSettingsFile, Encoding.UTF8))
										{
											sw.Formatting = Formatting.Indented;
											sw.Indentation = 1;
											sw.IndentChar = '\t';
											XmlExporter.ExportToXml(sw, "usersettings", (string[])persistedSessionSettingsAsXmlList.ToArray(typeof(string)));
										}
									}
									catch (Exception ex)
									{
										EPOApp.LogE("Error while persisting the session state to local file {0}: {1}",
											PersistLocalSettingsFile, ex);
									}
								}
								else
								{
									try
									{
										if (File.Exists(PersistLocalSettingsFile))
										{
											File.Delete(PersistLocalSettingsFile);
										}
									}
									catch (Exception ex)
									{
										EPOApp.LogE("Error while removing the local session state file {0}: {1}",
											PersistLocalSettingsFile, ex);
									}
								}

								#endregion
								for (int i=clientPluginFactories.Count-1; i >= 0; i--)
								{
									IPluginFactory pluginFactory = (IPluginFactory)clientPluginFactories[i];
									try
									{
										pluginFactory.StartUnload();
									}
									catch (Exception Ex)
									{
										EPOApp.LogE("Error while start unloading plugin {0}: {1}",
											TypeSeeker.GetTypeName(pluginFactory.GetType()), Ex);
									}
								}

								for (int i=clientPluginFactories.Count-1; i >= 0; i--)
								{
									IPluginFactory pluginFactory = (IPluginFactory)clientPluginFactories[i];
									try
									{
										pluginFactory.FinishedUnload();
									}
									catch (Exception Ex)
									{
										EPOApp.LogE("Error while finishing unloading plugin {0}: {1}",
											TypeSeeker.GetTypeName(pluginFactory.GetType()), Ex);
									}
								}

								clientPluginFactories.Clear();

								if (ConnectionClosed == false)
								{
									try
									{
										serverSession.SessionClosed();
									}
									catch
									{}
								}
							}
						}
					}
					finally
					{
						MainApplication.UnregisterRunningInstance();
						ISplashProgress currentSplashProgress = FormsApp.SplashProgress;

						// Close all objects in their own scope
						for (int i=cleanupQueue.Count-1; i >= 0; i--)
						{
							IDisposable o = (IDisposable)cleanupQueue[i];

							try
							{
								if (o != null)
								{
									o.Dispose();
								}
							}
							catch (Exception ex)
							{
								EPOApp.LogE("Error while finishing disposing of the cleanup queue entry {0}: {1}", i, ex);
							}
						}

						// Some StartWindow like "Welcome to EPO-Elements" might still open...
						if (currentSplashProgress != null)
						{
							try
							{
								currentSplashProgress.HideSplashNow();
							}
							catch
							{}
						}
					}
				}
				finally
				{
					MainApplication.UnregisterRunningInstance();

					StartWatchdogThread();

					#region Disable exception handlers
					Application.ThreadException -= new ThreadExceptionEventHandler(CustomExceptionHandler.OnThreadException);
					AppDomain.CurrentDomain.UnhandledException -=
						new UnhandledExceptionEventHandler(this.CurrentDomain_UnhandledException);
					#endregion
				}
			}
			#region catch Login Exceptions from the BugForm
			catch (Exception ex)
			{
				MainApplication.UnregisterRunningInstance();

				if (disableLocalLoadingControl && newLocalClient)
				{
					// Disable local LoadingControl since it failed the very first time
					ConnectionInfo connectionInfo = ConnectionInfo.ReadFromRegistry(connectionName);
					if (connectionInfo.AutoConnect)
					{
						connectionInfo.AutoConnect = false;
						connectionInfo.SaveToRegistry(connectionName);
					}
				}

				shuttingDown = true;

				EPOApp.LogE(ex.StackTrace);

				if(ex.GetType().ToString().IndexOf("Belikov.GenuineChannels.GenuineExceptions") == -1)
				{
					ExceptionForm.ShowException(DateTime.Now, ex, ExceptionButtons.OK);
				}
				else
				{
					EPOApp.LogE("Restarting");
				}
			}
			#endregion

			MainApplication.UnregisterRunningInstance();
			DeleteTempEPODirectory();

			return returnCode;
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			System.Exception ex = e.ExceptionObject as System.Exception;
			EPOApp.LogE(ex.StackTrace);

			if(ex.GetType().ToString().IndexOf("Belikov.GenuineChannels.GenuineExceptions") == -1)
			{
				ExceptionForm.ShowException(DateTime.Now, e.ExceptionObject as System.Exception, ExceptionButtons.OK);
			}
			else
			{
				EPOApp.LogE("Erstarting");
			}
		}

		private void Remoting_ConnectionClosed(Caller caller)
		{
			connectionClosed = true;
		}
	}

	#region class CustomExceptionHandler
	// <summary>
	// Implements the manual sentry thread exception handler window.
	// This window is displayed only when a thread exception is thrown
	// and the very first chance exception handler is not set..
	// </summary>

	sealed internal class CustomExceptionHandler
	{
		System.DateTime when = DateTime.Now;
		System.Exception ex;
		System.Windows.Forms.DialogResult result = DialogResult.None;

		private DialogResult GetResult(Exception ex)
		{
			DateTime now = DateTime.Now;

			lock(this)
			{
				when = now;
				result = DialogResult.None;
				this.ex = ex;

				Thread caller = new Thread(new ThreadStart(this.ShowDialogInThread));
				caller.Name = "CustomExceptionHandler";
				caller.IsBackground = true;
				caller.Start();
				caller.Join();
				return result;
			}
		}

		private void ShowDialogInThread()
		{
			try
			{
				result = ExceptionForm.ShowException(when, ex, ExceptionButtons.ExitApplication | ExceptionButtons.Ignore);
			}
			catch(ThreadAbortException)
			{
				Thread.ResetAbort();
			}
		}

		public CustomExceptionHandler()
		{
		}

		// <summary>
		// Handles the Application.ThreadException event.
		// </summary>
		public static void OnThreadException(object sender, ThreadExceptionEventArgs t)
		{
			DialogResult result = DialogResult.Cancel;
			try
			{
				result = ShowThreadExceptionDialog(t.Exception);
			}
			catch(ThreadAbortException)
			{
				Thread.ResetAbort();
				return;
			}
			catch
			{
				try
				{
					MessageBox.Show("Fatal Error",
						"Fatal Error", MessageBoxButtons.AbortRetryIgnore,
						MessageBoxIcon.Stop);
				}
				finally
				{
					Application.Exit();
				}
			}

			// Exits the program when the user clicks Abort.
			if (result == DialogResult.Abort)
				Application.Exit();
		}

		// <summary>
		// Creates and displays the error message.
		// </summary>
		public static DialogResult ShowThreadExceptionDialog(Exception ex)
		{
			return ExceptionForm.ShowException(DateTime.Now, ex, ExceptionButtons.ExitApplication | ExceptionButtons.Ignore);
		}

		// <summary>
		// Creates and displays the error message.
		// </summary>
		public static DialogResult ShowThreadExceptionDialog(Exception ex, ExceptionButtons buttons)
		{
			return ExceptionForm.ShowException(DateTime.Now, ex, buttons);
		}
	}
	#endregion
}
