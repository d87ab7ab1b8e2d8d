using System;
using System.Collections;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Globalization;

using EPO;
using EPO.Framework;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Threading;
using EPO.Framework.Net;
using EPO.Framework.Settings;
using EPO.Framework.Messaging.Settings;

namespace RalviVio
{
	/// <summary>
	/// Manages network information.
	/// </summary>
	public class NetworkManager: IHandleSettingsChange, IDisposable
	{
		/// <summary>
		/// A class to help NetworkManager with planning.
		/// </summary>
		private class PlanningHelper: IPlanningHelper
		{
			private static readonly object reachable = true;
			private static readonly object unreachable = false;

			private Hashtable reachableByRouteId = new Hashtable();

			/// <summary>
			/// Initializes a PlanningHelper object with the route statuses.
			/// </summary>
			/// <param name="liveAvailableRouteIds">The routes that are currently known to be available</param>
			/// <param name="liveUnAvailableRouteIds">The routes that are currently known to be unavailable</param>
			public PlanningHelper(ServerRouteInfo[] liveAvailableRouteIds, ServerRouteInfo[] liveUnAvailableRouteIds)
			{
				if (liveAvailableRouteIds != null)
				{
					foreach (ServerRouteInfo routeInfo in liveAvailableRouteIds)
						reachableByRouteId[routeInfo.RouteId] = reachable;
				}

				if (liveUnAvailableRouteIds != null)
				{
					foreach (ServerRouteInfo routeInfo in liveUnAvailableRouteIds)
						reachableByRouteId[routeInfo.RouteId] = unreachable;
				}
			}

			/// <summary>
			/// Checks to see if a route entry is capable of sending messages.
			/// </summary>
			/// <param name="lowerSourceDevice">The device sending the message</param>
			/// <param name="destination">The possible route that could be used</param>
			/// <param name="available">Initially set to false.  Set to true to indicate this route is available</param>
			public void IsAvailable(string lowerSourceDevice, DestinationRouteEntry destination, ref bool available)
			{
				object val = reachableByRouteId[destination.RouteId];

				if (val != null)
				{
					// Set available based on whether it is known to be reachable or was implied to be unreachable.
					// Any entry not implied or specified remains the same.
					if (val == reachable)
						available = true;
					else
						available = false;
				}
			}
		}

		/// <summary>
		/// Holds onto the network manager and locks it.
		/// </summary>
		public class NetworkSettingsHolder: IDisposable
		{
			private static readonly object changedAndNowUpdatingLock = new object();

			private sealed class CombinedVersion
			{
				#region private int netVersion;
				private int netVersion;
				#endregion
				#region private int availVersion;
				private int availVersion;
				#endregion
				#region private int messageServiceVersion;
				private int messageServiceVersion;
				#endregion

				#region public constructor CombinedVersion(int netVersion, int availVersion, int messageServiceVersion)
				public CombinedVersion(int netVersion, int availVersion, int messageServiceVersion)
				{
					this.netVersion = netVersion;
					this.availVersion = availVersion;
					this.messageServiceVersion = messageServiceVersion;
				}
				#endregion

				#region public override bool Equals(object obj)
				public override bool Equals(object obj)
				{
					CombinedVersion o = obj as CombinedVersion;

					if (o == null) return false;

					return (this.netVersion == o.netVersion &&
							this.availVersion == o.availVersion &&
							this.messageServiceVersion == o.messageServiceVersion);
				}
				#endregion

				#region public override int GetHashCode()
				public override int GetHashCode()
				{
					return netVersion ^ availVersion ^ messageServiceVersion;
				}
				#endregion
			}

			#region private NetworkManager netManager;
			private NetworkManager netManager;
			#endregion
			#region private bool gotReadLock = false;
			private bool gotReadLock = false;
			#endregion
			#region private bool gotWriteLock = false;
			private bool gotWriteLock = false;
			#endregion
			#region private bool autoSave = false;
			private bool autoSave = false;
			#endregion
			#region private SavedLockState savedLockState = null;
			private SavedLockState savedLockState = null;
			#endregion
			#region private NetworkSettings netSettings = null;
			private NetworkSettings netSettings = null;
			#endregion
			#region private MessageServiceSettings messageServiceSettings = null;
			private MessageServiceSettings messageServiceSettings = null;
			#endregion
			#region private bool changedNetworkSettings = false;
			private bool changedNetworkSettings = false;
			#endregion
			#region private bool changedMessageServiceSettings = false;
			private bool changedMessageServiceSettings = false;
			#endregion

			#region NetworkSettingsHolder(NetworkManager netManager)
			/// <summary>
			/// Initializes a NetworkSettingsHolder object.
			/// </summary>
			/// <param name="netManager">The NetworkManager object</param>
			public NetworkSettingsHolder(NetworkManager netManager)
			{
				this.netManager = netManager;
			}
			#endregion

			#region public void GetReadLock()
			/// <summary>
			/// Gets a read lock on the object.  (If a write lock already exists, it does nothing.)
			/// </summary>
			public void GetReadLock()
			{
				if (gotReadLock || gotWriteLock) return;

				netManager.settingsLock.SharedLock();
				gotReadLock = true;
			}
			#endregion

			#region public void GetWriteLock()
			/// <summary>
			/// Gets a write lock if this object doesn't already have one.  If it has a read lock, it will be exchanged for a write lock.
			/// </summary>
			public void GetWriteLock()
			{
				if (gotWriteLock) return;

				if (gotReadLock)
				{
					netManager.settingsLock.UpgradeToExclusiveLock(out savedLockState);
					gotWriteLock = true;
				}
				else
				{
					netManager.settingsLock.ExclusiveLock();
					gotWriteLock = true;
				}
			}
			#endregion

			#region private void Update(NetworkSettings netSettings)
			/// <summary>
			/// Updates the settings passed in to include settings for this device with the generated name and discovered connection strings.
			/// </summary>
			/// <param name="netSettings">The NetworkSettings object to update</param>
			private void Update(NetworkSettings netSettings)
			{
				//--- start by making sure that we are there.
				DeviceEntry thisDevice = netSettings.FindDevice(EPOApp.DeviceName);

				if (thisDevice == null)
				{
					GetWriteLock();
					thisDevice = netSettings.FindDevice(EPOApp.DeviceName, true);
					ChangedNetworkSettings();
					autoSave = true;
				}

				if (thisDevice != null)
				{
					//--- make sure we have a full DNS name
					if (thisDevice.FullDnsName == null || thisDevice.FullDnsName == "")
					{
						string fullDnsName = Dns.GetHostName();

						if (fullDnsName != null && fullDnsName != "" && fullDnsName.ToLower() != EPOApp.DeviceName.ToLower())
						{
							GetWriteLock();
							thisDevice.FullDnsName = fullDnsName;
							ChangedNetworkSettings();
							autoSave = true;
						}
					}
				}


				//--- take care of the discover results.
				DiscoverResult[] results;

				lock (netManager.nonErrorDiscoverResultsLock)
					results = netManager.nonErrorDiscoverResults;

				bool didChangeNet = changedNetworkSettings;

				netManager.ProcessDiscovered(this, results);

				if (changedNetworkSettings != didChangeNet) autoSave = true;
			}
			#endregion

			#region public NetworkSettings NetworkSettings
			public NetworkSettings NetworkSettings
			{
				get
				{
					if (netSettings == null)
					{
						GetReadLock();
						
						bool tryAgain;

						lock (changedAndNowUpdatingLock)
						{
							netSettings = netManager.networkSettings.Settings as NetworkSettings;
							tryAgain = netSettings == null || netManager.networkSettings.HasChanged(ref netManager.prevNetSettingsVersionNumber);
						}

						if (tryAgain)
						{
							if (netSettings == null)
							{
								GetWriteLock();
								
								lock (changedAndNowUpdatingLock)
								{
									netSettings = netManager.networkSettings.Settings as NetworkSettings;
									tryAgain = netSettings == null || netManager.networkSettings.HasChanged(ref netManager.prevNetSettingsVersionNumber);
								}
								
								// If we still don't have it, it doesn't exist... create a new one.
								if (tryAgain && netSettings == null)
								{
									netSettings = new NetworkSettings();
									ChangedNetworkSettings();
									autoSave = true;
								}
							}

							Update(netSettings);
						}
					}

					return netSettings;
				}
			}
			#endregion

			#region public MessageServiceSettings MessageServiceSettings
			public MessageServiceSettings MessageServiceSettings
			{
				get
				{
					if (messageServiceSettings == null)
					{
						GetReadLock();
						
						bool tryAgain;

						lock (changedAndNowUpdatingLock)
						{
							messageServiceSettings = netManager.messageServiceSettings.Settings as MessageServiceSettings;
							tryAgain = messageServiceSettings == null || netManager.messageServiceSettings.HasChanged(ref netManager.prevMessageServiceSettingsVersionNumber);
						}

						if (tryAgain)
						{
							if (messageServiceSettings == null)
							{
								GetWriteLock();

								lock (changedAndNowUpdatingLock)
								{
									messageServiceSettings = netManager.messageServiceSettings.Settings as MessageServiceSettings;
									tryAgain = messageServiceSettings == null || netManager.messageServiceSettings.HasChanged(ref netManager.prevMessageServiceSettingsVersionNumber);
								}

								if (tryAgain && messageServiceSettings == null)
								{
									messageServiceSettings = new MessageServiceSettings();
									ChangedMessageServiceSettings();
									autoSave = true;
								}
							}

							if (netManager != null)
							{
								PostBoxManager manager = netManager.postBoxManager;

								if (manager != null)
									manager.GotMessageServiceSettings(messageServiceSettings);
							}
						}
					}

					return messageServiceSettings;
				}
			}
			#endregion

			#region public void SignalLoaded()
			public void SignalLoaded()
			{
				if (netManager != null)
				{
					PostBoxManager manager = netManager.postBoxManager;

					if (manager != null)
						manager.GotMessageServiceSettings(this.MessageServiceSettings);
				}
			}
			#endregion

			#region public object Version
			public object Version
			{
				get
				{
					return new CombinedVersion(netManager.networkSettings.VersionNumber, netManager.availableSettings.VersionNumber, netManager.messageServiceSettings.VersionNumber);
				}
			}
			#endregion

			#region public void ChangedNetworkSettings()
			public void ChangedNetworkSettings()
			{
				changedNetworkSettings = true;
			}
			#endregion

			#region public void ChangedMessageServiceSettings()
			public void ChangedMessageServiceSettings()
			{
				changedMessageServiceSettings = true;
			}
			#endregion

			#region public void SaveIfNeeded()
			/// <summary>
			/// Saves the settings if they are needed.
			/// </summary>
			public void SaveIfNeeded()
			{
				if (changedNetworkSettings || changedMessageServiceSettings)
				{
					//--- save if we need to
					bool saved = false;

					if (changedNetworkSettings)
					{
						saved = netManager.networkSettings.SaveIfNeeded(netSettings) || saved;
						changedNetworkSettings = false;
					}

					if (changedMessageServiceSettings)
					{
						saved = netManager.messageServiceSettings.SaveIfNeeded(messageServiceSettings) || saved;
						changedMessageServiceSettings = false;
					}

					if (saved)
					{
						PostBoxManager postBoxManager = netManager.postBoxManager;
						
						if (postBoxManager != null)
						{
							global::RalviVio.ConnectionHandlers.ResolveConnectorManager connectorManager = postBoxManager.ResolveConnectorManager;

							if (connectorManager != null)
								connectorManager.TriggerUpdate(true);

							postBoxManager.SignalCheckIfClientsNeedNotifying();
						}
					}
				}
			}
			#endregion

			#region public void Dispose()
			public void Dispose()
			{
				// save if need be
				if (autoSave)
					SaveIfNeeded();

				//--- release the write lock
				if (gotWriteLock)
				{
					gotWriteLock = false;

					if (gotReadLock)
						netManager.settingsLock.DowngradeFromExclusiveLock(savedLockState);
					else
					{
						netManager.settingsLock.ReleaseLock();
						return;
					}
				}

				//--- release the read lock
				if (gotReadLock)
				{
					gotReadLock = false;
					netManager.settingsLock.ReleaseLock();
				}
			}
			#endregion
		}

		//------------- inner class DiscoverResult --------------
		/// <summary>
		/// Shows the results from a discovery of a device.
		/// </summary>
		private class DiscoverResult
		{
			// fields
			private bool settingsManagerKnown;
			private string device;
			private string connectionString;
			private byte[] encryptionKey;
			private Exception error;

			/// <summary>
			/// Initializes a DiscoverResult object with an error (means that the SettingsManagerKnown parameter is not valid).
			/// </summary>
			/// <param name="device">The device name</param>
			/// <param name="connectionString">The connection string</param>
			/// <param name="error">The error</param>
			/// <param name="encryptionKey">The encryption key of the locator that found it</param>
			public DiscoverResult(string device, string connectionString, Exception error, byte[] encryptionKey)
			{
				this.device = device;
				this.connectionString = connectionString;
				this.error = error;
				this.settingsManagerKnown = false;
				this.encryptionKey = encryptionKey;
			}

			/// <summary>
			/// Initializes a DiscoverResult object with information about whether or not it knows the settings manager.
			/// </summary>
			/// <param name="device">The device name</param>
			/// <param name="connectionString">The connection string</param>
			/// <param name="settingsManagerKnown">Indicates whether or not the message service at the connectionString knows the settings manager</param>
			public DiscoverResult(string device, string connectionString, bool settingsManagerKnown, byte[] encryptionKey)
			{
				this.device = device;
				this.connectionString = connectionString;
				this.error = null;
				this.settingsManagerKnown = settingsManagerKnown;

				// make a copy of the encryption key
				if (encryptionKey == null)
					this.encryptionKey = null;
				else
					this.encryptionKey = (byte[]) encryptionKey.Clone();
			}

			/// <summary>
			/// Gets a string key for this object.
			/// </summary>
			public string Key
			{
				get
				{
					StringBuilder sb = new StringBuilder();

					sb.Append(device);
					sb.Append("#42#4!@4221$@!");
					sb.Append(connectionString);
					sb.Append("#42#4!@4221$@!");

					if (encryptionKey == null)
						sb.Append("NULL");
					else
					{
						for (int i = 0; i < encryptionKey.Length; i++)
							sb.Append(encryptionKey[i]);
					}

					return sb.ToString();
				}
			}

			/// <summary>
			/// The device name
			/// </summary>
			public string Device
			{
				get
				{
					return device;
				}
			}

			/// <summary>
			/// The connection string
			/// </summary>
			public string ConnectionString
			{
				get
				{
					return connectionString;
				}
			}

			/// <summary>
			/// The error ecountered for this device
			/// </summary>
			public Exception Error
			{
				get
				{
					return error;
				}
			}

			/// <summary>
			/// If Error == null, this tells us whether or not the message service at the end of ConnectionString knows the settings manager
			/// </summary>
			public bool SettingsManagerKnown
			{
				get
				{
					return settingsManagerKnown;
				}
			}

			/// <summary>
			/// The encryption key used by the locator that found this service.
			/// </summary>
			public byte[] EncryptionKey
			{
				get
				{
					return encryptionKey;
				}
			}

			/// <summary>
			/// Compares to another object
			/// </summary>
			/// <param name="obj">The object to compare to</param>
			/// <returns>true if the object is a DiscoverResult object and is "equal"</returns>
			public override bool Equals(object obj)
			{
				DiscoverResult other = obj as DiscoverResult;

				if (other == null) return false;

				return Equals(this.Key, other.Key);
			}

			/// <summary>
			/// Generates a hash code for this object.
			/// </summary>
			/// <returns>The hash code</returns>
			public override int GetHashCode()
			{
				return this.Key.GetHashCode();
			}
		}

		//------------- inner class DiscoverJob --------------
		private class DiscoverJob: BackgroundJob
		{
			private class OurMessageServicesLocator: MessageServicesLocator
			{
				private byte[] encryptionKey;

				public OurMessageServicesLocator(MessageServicesLocatorSettings settings): base(settings)
				{
					this.encryptionKey = settings.EncryptionKeyAsBytes;
				}

				public byte[] EncryptionKey
				{
					get
					{
						if (encryptionKey == null)
							return null;
						else
							return (byte[]) encryptionKey.Clone();
					}
				}
			}

			#region private NetworkManager networkManager;
			private NetworkManager networkManager;
			#endregion
			#region private MessageServicesLocatorSettings[] discoverOn;
			private MessageServicesLocatorSettings[] discoverOn;
			#endregion
			#region private ArrayList devices = new ArrayList();
			private ArrayList devices = new ArrayList();
			#endregion
			#region private ArrayList connectionStrings = new ArrayList();
			private ArrayList connectionStrings = new ArrayList();
			#endregion
			#region private ArrayList encryptionKeys = new ArrayList();
			private ArrayList encryptionKeys = new ArrayList();
			#endregion
			#region private bool forceDiscover = false;
			private bool forceDiscover = false;
			#endregion

			#region public DiscoverJob(NetworkManager networkManager, MessageServicesLocatorSettings[] discoverOn)
			public DiscoverJob(NetworkManager networkManager, MessageServicesLocatorSettings[] discoverOn)
			{
				this.networkManager = networkManager;
				this.discoverOn = (MessageServicesLocatorSettings[]) discoverOn.Clone();
			}
			#endregion

			#region public ForceDiscover()
			public void ForceDiscover()
			{
				forceDiscover = true;
			}
			#endregion

			#region protected override object Run()
			protected override object Run()
			{
				ArrayList locators = new ArrayList();

				try
				{
					//--- wait for the network to enable discovery
					try
					{
						while (!networkManager.DiscoveryEnabled)
						{
							forceDiscover = true; // make sure that we discover when it is enabled

							if (this.QuitWaitHandle.WaitOne(5000, false))
								return null;
						}
					}
					catch (Exception ex)
					{
						EPOApp.LogE("Error: {0}", ex);
					}

					//--- create the locators
					LocalIPAddress.OnChanged += new EventHandler(LocalIPAddress_OnChanged);

					foreach (MessageServicesLocatorSettings settings in discoverOn)
					{
						OurMessageServicesLocator msl = new OurMessageServicesLocator(settings);

						try
						{
							msl.ServiceLocated += new MessageServiceLocated(locator_ServiceLocated);
							locators.Add(msl);
						}
						catch (Exception ex)
						{
							EPOApp.LogE("Unable to start locator on {0}: {1}", settings, ex);

							try { msl.Dispose(); } catch {}
						}
					}

					//--- wait for initial discovery
					this.QuitWaitHandle.WaitOne(3500, false); // 3.5 seconds

					Hashtable knowsDirectoryMessage = new Hashtable();

					//--- loop while waiting, updating the locators
					while (!this.ShouldQuit)
					{
						// wait 1.5 seconds
						if (this.QuitWaitHandle.WaitOne(1500, false))
							break;

						// clear the devices and connection strings
						lock (this)
						{
							devices.Clear();
							connectionStrings.Clear();
							encryptionKeys.Clear();
						}

						//--- only do the discovery stuff if enabled, otherwise set the force flag again
						if (!networkManager.DiscoveryEnabled)
						{
							forceDiscover = true;
							continue;
						}

						// clear force discover flag
						forceDiscover = false;

						// send the requests
						foreach (MessageServicesLocator msl in locators)
						{
							try
							{
								msl.SendRequest();
							}
							catch (Exception ex)
							{
								EPOApp.LogE("Unable to send discover request: {0}", ex);
							}
						}

						// wait 10 seconds to get some responses
						if (this.QuitWaitHandle.WaitOne(10000, false))
							break;

						// process all responses
						ArrayList results = new ArrayList();
						
						lock (this)
						{
							for (int i = 0; i < connectionStrings.Count; i++)
							{
								string device = (string) devices[i];
								string connectionString = (string) connectionStrings[i];
								byte[] encryptionKey = (byte[]) encryptionKeys[i] ;

								bool enabled, available;

								if (networkManager.DoWeKnow(device, connectionString, encryptionKey,
															out enabled, out available))
								{
									if (!enabled)
										continue;

									if (available)
									{
										ResolveManager resManager = networkManager.ResolveManager;

										if (resManager != null && resManager.SettingsManagerKnown || Equals(true, knowsDirectoryMessage[connectionString]))
										{
											bool settingsManagerKnown = false;

											if (knowsDirectoryMessage.Contains(connectionString))
												settingsManagerKnown = (bool) knowsDirectoryMessage[connectionString];

											results.Add(new DiscoverResult(device, connectionString, settingsManagerKnown, encryptionKey));
											continue;
										}
									}
								}

								// handle abort
								if (this.ShouldQuit)
								{
									results.Clear();
									break;
								}

								// check to see if it knows directories
								try
								{
									bool knowsDir = false;

									MessageManager msgMan = new MessageManager(connectionString, encryptionKey);
									ServerInfo info = msgMan.GetInfo();

									if (info != null)
										knowsDir = info.SettingsManagerKnown;

									knowsDirectoryMessage[connectionString] = knowsDir;

									results.Add(new DiscoverResult(device, connectionString, knowsDir, encryptionKey));
								}
								catch (Exception ex)
								{
									results.Add(new DiscoverResult(device, connectionString, ex, encryptionKey));
								}
							} // for

							// clear the lists
							this.devices.Clear();
							this.connectionStrings.Clear();
						}

						if (results.Count != 0)
							networkManager.Discovered((DiscoverResult[]) results.ToArray(typeof(DiscoverResult)));

						//--- if we are forcing discovery, don't wait so long.
						for (int i = 0; i < 40; i++)
						{
							if (this.QuitWaitHandle.WaitOne(1000, false))
								break;

							// if forcing discovery, quit loop
							if (forceDiscover)
								break;
						}
					} // while
				}
				finally
				{
					// so we don't get the event after shutdown
					LocalIPAddress.OnChanged -= new EventHandler(LocalIPAddress_OnChanged);

					// kill the locators
					foreach (MessageServicesLocator msl in locators)
					{
						try { msl.Dispose(); } catch {}
					}
				}

				return null; // no result value
			}
			#endregion

			#region private void locator_ServiceLocated(MessageServicesLocator locator, string device, string connectionString)
			private void locator_ServiceLocated(MessageServicesLocator locator, string device, string connectionString)
			{
				//--- don't include ourself
				if (device == EPOApp.DeviceName)
					return;
				
				lock (this)
				{
					byte[] encryptionKey = ((OurMessageServicesLocator) locator).EncryptionKey;
					
					if (connectionString.StartsWith("bin://"))
						connectionString = connectionString.Substring(6);
					else if (connectionString.StartsWith("ascii://"))
						connectionString = connectionString.Substring(8);
					else if (connectionString.StartsWith("utf8://"))
						connectionString = connectionString.Substring(7);

					// see if we already have that one
					for (int i = 0; i < devices.Count; i++)
					{
						if (Equals(devices[i], device) && Equals(connectionStrings[i], connectionString) &&
							Helper.AreKeysEqual((byte[]) encryptionKeys[i], encryptionKey))
							return;
					}

					// nope, we don't, put it in the lists
					devices.Add(device);
					connectionStrings.Add(connectionString);
					encryptionKeys.Add(encryptionKey);
				}
			}
			#endregion

			#region private void LocalIPAddress_OnChanged(object sender, EventArgs e)
			/// <summary>
			/// A handler for the LocalIPAddress class OnChanged event.
			/// </summary>
			/// <param name="sender">The LocalIPAddress object</param>
			/// <param name="e">The arguments</param>
			private void LocalIPAddress_OnChanged(object sender, EventArgs e)
			{
				ForceDiscover();
			}
			#endregion
		}

		private PostBoxManager postBoxManager;

		private DiscoverJob discoverJob = null;

		private NetworkSettingsManager networkSettings =			new NetworkSettingsManager(NetworkSettingsManager.NetworkSettingsName);
		private int prevNetSettingsVersionNumber = -1;

		private int prevMessageServiceSettingsVersionNumber = -1;

		private NetworkSettingsManager availableSettings =			new NetworkSettingsManager(NetworkSettingsManager.AvailableSettingsName);
		private NetworkSettingsManager messageServiceSettings =		new NetworkSettingsManager(NetworkSettingsManager.MessageServiceSettingsName);

		private readonly SimpleLock settingsLock = new SimpleLock();

		private readonly object nonErrorDiscoverResultsLock = new object();
		private DiscoverResult[] nonErrorDiscoverResults = new DiscoverResult[0];

		private bool disposed = false;

		/// <summary>
		/// Initializes a NetworkManager object.
		/// </summary>
		/// <param name="postBoxManager">The PostBoxManager object using the NetworkManager</param>
		/// <param name="discoverOn">The discovery locations to use to find other devices</param>
		public NetworkManager(PostBoxManager postBoxManager, MessageServicesLocatorSettings[] discoverOn)
		{
			this.postBoxManager = postBoxManager;

			//--- wait for settings changes
			SettingsManager.AddSettingsChangeHandler(this);

			//--- start discovery
			if (discoverOn.Length != 0)
			{
				discoverJob = new DiscoverJob(this, discoverOn);
				discoverJob.Start();
			}
		}

		#region private bool DoWeKnow(string deviceName, string connectionString, byte[] encryptionKey, out bool enabled, out bool available)
		/// <summary>
		/// Determines whether or not the passed in route is known, avoiding extra discoveries as needed.
		/// </summary>
		/// <param name="deviceName">The optional device name</param>
		/// <param name="connectionString">The connection string</param>
		/// <param name="encryptionKey">The encryption key</param>
		/// <param name="enabled">Set to false if the route is known and disabled, true if the route is known and enabled</param>
		/// <param name="available">Set to false if the route is known and not available, true if the route is known and available</param>
		/// <returns>true if the route is known</returns>
		private bool DoWeKnow(string deviceName, string connectionString, byte[] encryptionKey,
								out bool enabled, out bool available)
		{
			enabled = false;
			available = false;

			using(NetworkSettingsHolder holder = new NetworkSettingsHolder(this))
			{
				DeviceEntry device = holder.NetworkSettings.FindDevice(EPOApp.DeviceName);
			
				if (device == null)
					return false;

				DestinationEntry destination = device.FindDestination(deviceName);

				if (destination == null)
					return false;

				DeviceEntry destDevice = holder.NetworkSettings.FindDevice(deviceName);

				if (destination == null)
					return false;

				TcpIpTransit checkTransit = TcpIpTransit.CreateFromConnectionString(connectionString);

				foreach (DestinationRouteEntry route in destination.Routes)
				{
					if (TransitsEqual(route.Transit, checkTransit))
					{
						byte[] destEncryptionKey = holder.MessageServiceSettings.GetRouteEncryptionKey(route.RouteId);

						if (Helper.AreKeysEqual(destEncryptionKey, encryptionKey))
						{
							enabled = route.Enabled;
							available = GetRouteAvailable(route.RouteId);
							return true;
						}
					}
				}

				return false;
			}
		}
		#endregion

		public void SignalLoaded()
		{
			using(NetworkSettingsHolder holder = new NetworkSettingsHolder(this))
				holder.SignalLoaded();
		}

		private ResolveManager ResolveManager
		{
			get
			{
				if (this.postBoxManager == null)
					return null;

				return this.postBoxManager.ResolveManager;
			}
		}

		/// <summary>
		/// True if discovery is enabled, defaults to true
		/// </summary>
		public bool DiscoveryEnabled
		{
			get
			{
				using (NetworkSettingsHolder holder = new NetworkSettingsHolder(this))
				{
					bool result = GetDiscoveryEnabled(holder);

					holder.SaveIfNeeded();

					return result;
				}
			}
		}

		private bool GetDiscoveryEnabled(NetworkSettingsHolder settings)
		{
			MessageServiceSettings messageServiceSettings = settings.MessageServiceSettings;

			if (messageServiceSettings == null)
				return true;

			return messageServiceSettings.DiscoveryEnabled;
		}

		/// <summary>
		/// The maximum size of all of the post boxes (-1 is unlimited).
		/// </summary>
		public long MaximumPostBoxesSize
		{
			get
			{
				using (NetworkSettingsHolder holder = new NetworkSettingsHolder(this))
				{
					long result = GetMaximumPostBoxsSize(holder);
					holder.SaveIfNeeded();
					return result;
				}
			}
		}

		private long GetMaximumPostBoxsSize(NetworkSettingsHolder settings)
		{
			MessageServiceSettings messageServiceSettings = settings.MessageServiceSettings;

			if (messageServiceSettings == null)
				return -1;

			return messageServiceSettings.MaximumPostBoxesSize;
		}
		
		#region private void ProcessDiscovered(NetworkSettingsHolder settings, NetworkManager.DiscoverResult[] results)
		private void ProcessDiscovered(NetworkSettingsHolder settings, NetworkManager.DiscoverResult[] results)
		{
			ArrayList newNonErrorResults = new ArrayList();

			//--- find this device
			DeviceEntry myDevice = settings.NetworkSettings.FindDevice(EPOApp.DeviceName);

			if (myDevice == null) // this shouldn't happen in this function...
			{
				settings.GetWriteLock();
				myDevice = settings.NetworkSettings.FindDevice(EPOApp.DeviceName, true);
				settings.ChangedNetworkSettings();
			}

			//--- see if discovery is enabled
			if (!GetDiscoveryEnabled(settings))
				return;

			//--- see how things are going...
			foreach (NetworkManager.DiscoverResult result in results)
			{
				if (result.Error == null)
					newNonErrorResults.Add(result);

				//--- find destination
				DestinationEntry destination = myDevice.FindDestination(result.Device);

				if (destination == null)
				{
					settings.GetWriteLock();
					destination = myDevice.FindDestination(result.Device, true);
					settings.ChangedNetworkSettings();
				}

				DeviceEntry destDevice = settings.NetworkSettings.FindDevice(result.Device);

				if (destDevice == null)
				{
					settings.GetWriteLock();
					destDevice = settings.NetworkSettings.FindDevice(result.Device, true);
					settings.ChangedNetworkSettings();
				}

				//--- find matching transit (if it was already there, don't change it)
				TcpIpTransit checkTransit = TcpIpTransit.CreateFromConnectionString(result.ConnectionString);
				DestinationRouteEntry route = null;

				foreach (DestinationRouteEntry checkRoute in destination.Routes)
				{
					if (TransitsEqual(checkRoute.Transit, checkTransit))
					{
						byte[] destEncryptionKey = settings.MessageServiceSettings.GetRouteEncryptionKey(checkRoute.RouteId);

						if (Helper.AreKeysEqual(destEncryptionKey, result.EncryptionKey))
						{
							route = checkRoute;
							break;
						}
					}
				}

				if (route == null)
				{
					//--- create the route
					settings.GetWriteLock();
					route = new DestinationRouteEntry(checkTransit);

					if (checkTransit != null && checkTransit.TcpProtocol != null && checkTransit.TcpProtocol != "")
					{
						string proto = checkTransit.TcpProtocol.ToLower();

						if (proto.StartsWith("ascii")) route.Cost = 1000;
						else if (proto.StartsWith("bin")) route.Cost = 100;
						else if (proto.StartsWith("utf8")) route.Cost = 200;
					}
					
					ArrayList newRoutes = new ArrayList(destination.Routes);

					newRoutes.Add(route);

					destination.Routes = (DestinationRouteEntry[]) newRoutes.ToArray(typeof(DestinationRouteEntry));

					settings.ChangedNetworkSettings();

					//--- keep the key of the locator that found it for the route
					settings.MessageServiceSettings.SetRouteEncryptionKey(route.RouteId, result.EncryptionKey);
					settings.ChangedMessageServiceSettings();
				}
			}

			// update the non-error discover results
			lock (this.nonErrorDiscoverResultsLock)
				this.nonErrorDiscoverResults = (DiscoverResult[]) newNonErrorResults.ToArray(typeof(DiscoverResult));

			//--- now update the auto discovered network routes
			SplitTransit available = new SplitTransit();

			ArrayList ids = new ArrayList();

			foreach (DiscoverResult discoveredResult in results)
			{
				if (discoveredResult.Error == null && discoveredResult.SettingsManagerKnown)
				{
					string foundDevice = discoveredResult.Device.ToLower(CultureInfo.InvariantCulture);

					if (ids.Contains(foundDevice))
						continue;

					ids.Add(foundDevice);

					MessageRoute route = new MessageRoute();

					route.Add(new ResolveTransit(discoveredResult.Device));

					available.Add(route);
				}
			}

			//--- add the discovered network routes
			MessageRoute discoveredNetworkRoutes;

			if (available.Count > 0)
			{
				if (available.Count == 1)
				{
					discoveredNetworkRoutes = available[0];
				}
				else
				{
					discoveredNetworkRoutes = new MessageRoute();
					discoveredNetworkRoutes.Add(available);
				}
			}
			else
				discoveredNetworkRoutes = null;

			ResolveManager resMan = this.ResolveManager;

			if (resMan != null)
				resMan.SetAutoDiscoveredSettingsManagers(discoveredNetworkRoutes);
		}
		#endregion

		#region private void Discovered(NetworkManager.DiscoverResult[] results)
		private void Discovered(DiscoverResult[] results)
		{
			using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
			{
				ProcessDiscovered(settings, results);
				settings.SaveIfNeeded();
			}
		}
		#endregion

		#region public void SettingsUpdate(SettingsVersion newSettings)
		/// <summary>
		/// Passes updated settings on to the settings managers.
		/// </summary>
		/// <param name="newSettings">The new settings</param>
		public void SettingsUpdate(SettingsVersion newSettings)
		{
			settingsLock.ExclusiveLock();

			try
			{
				networkSettings.SettingsUpdated(newSettings);
				availableSettings.SettingsUpdated(newSettings);
				messageServiceSettings.SettingsUpdated(newSettings);
			}
			finally
			{
				settingsLock.ReleaseLock();
			}
		}
		#endregion

		public void Dispose()
		{
			disposed = true;
			SettingsManager.RemoveSettingsChangeHandler(this);

			// dispose it lockless so we don't get locks while the job is processing
			DiscoverJob dj = this.discoverJob;
			this.discoverJob = null;

			if (dj != null)
				dj.AskToQuit();
		}

		#region private bool TcpIpTransitsEqual(TcpIpTransit t1, TcpIpTransit t2)
		private static bool TcpIpTransitsEqual(TcpIpTransit t1, TcpIpTransit t2)
		{
			if (Object.Equals(t1, t2)) return true;

			if (t1 == null || t2 == null) return false;

			return t1.SourcePort == t2.SourcePort && t1.DestinationPort == t2.DestinationPort &&
					t1.Device.ToUpper() == t2.Device.ToUpper();
		}	
		#endregion

		#region private bool TransitsEqual(Transit t1, Transit t2)
		/// <summary>
		/// Tests two transits for equality taking into account that the protocols don't have to match.
		/// </summary>
		/// <param name="t1">The first transit</param>
		/// <param name="t2">The second transit</param>
		/// <returns>true if they are considered equal</returns>
		private static bool TransitsEqual(Transit t1, Transit t2)
		{
			if (Object.Equals(t1, t2)) return true;

			if (t1 == null || t2 == null) return false;

			TcpIpTransit tip1 = t1 as TcpIpTransit;

			if (tip1 == null) return false;

			TcpIpTransit tip2 = t2 as TcpIpTransit;

			if (tip2 == null) return false;

			return TcpIpTransitsEqual(tip1, tip2);
		}
		
		#endregion

		/// <summary>
		/// Finds out if a transit is enabled in the settings of this device.
		/// </summary>
		/// <param name="transit">The transit</param>
		/// <param name="encryptionKey">The encryption key</param>
		/// <returns>true if the transit is enabled</returns>
		public bool GetEnabled(Transit transit, byte[] encryptionKey)
		{
			try
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					bool enabled = true;

					// check skipping to skip areas
					DeviceEntry thisDevice = settings.NetworkSettings.FindDevice(EPOApp.DeviceName);

					if (thisDevice != null)
					{
						// check to see if there is an enabled route for this transit to that device (in which case it should be enabled)
						foreach (DestinationEntry destination in thisDevice.Destinations)
						{
							foreach (DestinationRouteEntry route in destination.Routes)
							{
									if (Object.Equals(route.Transit, transit))
									{
										if (route.Enabled)
											return true;
										else
											enabled = false;
									}
							}
						}
					}

					return enabled;
				}
			}
			finally
			{
			}
		}

		/// <summary>
		/// Gets the availability (planned, not live)
		/// </summary>
		/// <param name="transit">The transit</param>
		/// <param name="encryptionKey">The encryption key to compare against using the transit</param>
		/// <returns>true if the route is available</returns>
		public bool GetAvailable(Transit transit, byte[] encryptionKey)
		{
			try
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					// check skipping to skip areas
					DeviceEntry thisDevice = settings.NetworkSettings.FindDevice(EPOApp.DeviceName);

					if (thisDevice != null)
					{
						// check to see if there is an enabled route for this transit to that device (in which case it should be enabled)
						foreach (DestinationEntry destination in thisDevice.Destinations)
						{
							foreach (DestinationRouteEntry route in destination.Routes)
							{
								if (route.Enabled)
								{
									if (Object.Equals(route.Transit, transit))
									{
										ServerRouteInfo[] unavailable = liveUnAvailableRoutes;

										if (unavailable != null)
										{
											for (int i = 0; i < unavailable.Length; i++)
											{
												if (unavailable[i].RouteId == route.RouteId)
													return false;
											}
										}

										break;
									}
								
								}
							}
						}
					}

					return true;
				}
			}
			finally
			{
			}
		}

		/// <summary>
		/// Gets all of the known devices
		/// </summary>
		/// <returns>An array of strings</returns>
		public string[] GetAllKnownDevices()
		{
			try
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					ArrayList known = new ArrayList();

					ArrayList lowerDevices = new ArrayList();

					foreach (DeviceEntry device in settings.NetworkSettings.Devices)
					{
						if (!lowerDevices.Contains(device.LowerName))
						{
							lowerDevices.Add(device.LowerName);
							known.Add(device.Name);
						}

						foreach (DestinationEntry destination in device.Destinations)
						{
							if (!lowerDevices.Contains(destination.LowerName))
							{
								lowerDevices.Add(destination.LowerName);
								known.Add(destination.Name);
							}
						}
					}

					return (string[]) known.ToArray(typeof(string));
				}
			}
			finally
			{
			}
		}

		private Hashtable plannedRoutesCache = new Hashtable();
		private PlanInfo plannedRoutesPlanInfo = null;		// caches the plan info for the version
		private object plannedRoutesCacheVersion = null;

		private ServerRouteInfo[] liveAvailableRoutes = null;
		private ServerRouteInfo[] liveUnAvailableRoutes = null;

		private void ClearPlannedRoutesCache()
		{
			this.plannedRoutesCache.Clear();
			this.plannedRoutesPlanInfo = null;
		}

		/// <summary>
		/// Gets the resolve connector info about a known route.
		/// </summary>
		/// <returns>The resolve connector info</returns>
		public global::RalviVio.ConnectionHandlers.ResolveConnectorInfo GetResolveConnectorInfo(Guid routeId)
		{
			try 
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					NetworkSettings networkSettings = settings.NetworkSettings;

					//--- find this device
					DeviceEntry thisDevice = networkSettings.FindDevice(EPOApp.DeviceName);

					if (thisDevice != null)
					{
						//--- see how things are going...
						foreach (DestinationEntry destEntry in thisDevice.Destinations)
						{
							foreach (DestinationRouteEntry route in destEntry.Routes)
							{
								if (routeId.Equals(route.RouteId))
								{
									global::RalviVio.ConnectionHandlers.ResolveConnectorInfo result = new global::RalviVio.ConnectionHandlers.ResolveConnectorInfo();
									TcpIpTransit tcpIpTransit = route.Transit as TcpIpTransit;

									// this will need fixing for all transit types...
									if (tcpIpTransit == null)
									{
										result.EncryptionKey = null;
										result.ConnectionString = null;
									}
									else
									{
										byte[] encryptionKey = settings.MessageServiceSettings.GetRouteEncryptionKey(route.RouteId);

										result.EncryptionKey = encryptionKey;
										result.ConnectionString = tcpIpTransit.ConnectionString;
									}

									result.Available = GetRouteAvailable(route.RouteId);

									result.LowerSourceDevice = thisDevice.LowerName;
									result.LowerDestinationDevice = destEntry.LowerName;
									result.DestinationDevice = destEntry.Name;
									result.RouteEntry = route;
									return result;
								}
							}
						}
					}

					return null;
				}
			}
			finally
			{
			}
		}

		/// <summary>
		/// Gets all currently reachable devices
		/// </summary>
		/// <param name="availableRoutes">The routes currently known to be available (maybe null if not specified)</param>
		/// <param name="unavailableRoutes">The routes currently known to be unavailable (maybe null if not specified)</param>
		/// <param name="reachableDevices">The devices that may currently be reached from this device</param>
		/// <param name="reachableByDevices">The devices that may currently reach this device</param>
		public void GetReachableDevices(ServerRouteInfo[] availableRoutes, ServerRouteInfo[] unavailableRoutes,
										out string[] reachableDevices, out string[] reachableByDevices)
		{
			try
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					PlanInfo planInfo;

					lock (plannedRoutesCache)
					{
						object checkVersion = settings.Version;

						if (this.plannedRoutesPlanInfo != null &&
							Object.Equals(this.plannedRoutesCacheVersion, checkVersion) &&
							Helper.AreArraysEqual(this.liveAvailableRoutes, availableRoutes) &&
							Helper.AreArraysEqual(this.liveUnAvailableRoutes, unavailableRoutes))
						{
							planInfo = this.plannedRoutesPlanInfo;
						}
						else
							planInfo = null;
					}

					if (planInfo == null)
						planInfo = new PlanInfo(settings.NetworkSettings, new PlanningHelper(availableRoutes, unavailableRoutes));

					reachableDevices = planInfo.GetReachableDevices(EPOApp.DeviceName);
					reachableByDevices = planInfo.GetReachableByDevices(EPOApp.DeviceName);
				}
			}
			finally
			{
			}
		}

		/// <summary>
		/// Gets the ids of all of the known routes.
		/// </summary>
		/// <param name="sourceDevices">The devices we are interested in knowing about.  If null, we want all of the source routes.</param>
		/// <returns>The route ids</returns>
		public Guid[] GetAllKnownRouteIds(string[] sourceDevices)
		{
			ArrayList routes = new ArrayList();

			try 
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					NetworkSettings networkSettings = settings.NetworkSettings;

					if (sourceDevices == null)
					{
						foreach (DeviceEntry device in networkSettings.Devices)
						{
							foreach (DestinationEntry destination in device.Destinations)
							{
								foreach (DestinationRouteEntry route in destination.Routes)
									routes.Add(route.RouteId);
							}
						}
					}
					else
					{
						foreach (string sourceDevice in sourceDevices)
						{
							DeviceEntry thisDevice = networkSettings.FindDevice(sourceDevice);

							if (thisDevice != null)
							{
								foreach (DestinationEntry destination in thisDevice.Destinations)
								{
									foreach (DestinationRouteEntry route in destination.Routes)
										routes.Add(route.RouteId);
								}
							}
						}
					}
				}
			}
			finally
			{
			} 

			return (Guid[]) routes.ToArray(typeof(Guid));
		}

		public global::RalviVio.ConnectionHandlers.ResolveConnectorInfo[] GetAllResolveConnectorInfos()
		{
			ArrayList result = new ArrayList();

			try 
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					NetworkSettings networkSettings = settings.NetworkSettings;

					//--- find this device
					DeviceEntry thisDevice = networkSettings.FindDevice(EPOApp.DeviceName);

					if (thisDevice != null)
					{
						//--- see how things are going...
						foreach (DestinationEntry destEntry in thisDevice.Destinations)
						{
							foreach (DestinationRouteEntry route in destEntry.Routes)
							{
								global::RalviVio.ConnectionHandlers.ResolveConnectorInfo info = new global::RalviVio.ConnectionHandlers.ResolveConnectorInfo();
								TcpIpTransit tcpIpTransit = route.Transit as TcpIpTransit;

								// this will need fixing for all transit types...
								if (tcpIpTransit == null)
								{
									info.ConnectionString = null;
									info.EncryptionKey = null;
								}
								else
								{
									byte[] encryptionKey = settings.MessageServiceSettings.GetRouteEncryptionKey(route.RouteId);

									info.ConnectionString = tcpIpTransit.ConnectionString;
									info.EncryptionKey = encryptionKey;
								}

								info.Available = GetRouteAvailable(route.RouteId);

								info.LowerSourceDevice = thisDevice.LowerName;
								info.LowerDestinationDevice = destEntry.LowerName;
								info.RouteEntry = route;
								result.Add(info);

							}
						}
					}
				}
			}
			finally
			{
			}

			return (global::RalviVio.ConnectionHandlers.ResolveConnectorInfo[]) result.ToArray(typeof(global::RalviVio.ConnectionHandlers.ResolveConnectorInfo));
		}

		#region public bool GetRouteAvailable(Guid routeId)
		public bool GetRouteAvailable(Guid routeId)
		{
			ServerRouteInfo[] unavailable;

			lock (plannedRoutesCache)
			{
				if (this.liveUnAvailableRoutes == null)
					return true;

				unavailable = this.liveUnAvailableRoutes;
			}

			foreach (ServerRouteInfo info in unavailable)
			{
				if (info.RouteId.Equals(routeId))
					return false;
			}

			return true;
		}
		#endregion

		#region public void SetRouteAvailable(Guid routeId, DateTime publishedAtUtc, bool available)
		public void SetRouteAvailable(Guid routeId, DateTime publishedAtUtc, bool available)
		{
			lock (plannedRoutesCache)
			{
				// update the lists
				if (this.liveAvailableRoutes == null)
				{
					if (available)
						this.liveAvailableRoutes = new ServerRouteInfo[] {new ServerRouteInfo(routeId, publishedAtUtc)};
					ClearPlannedRoutesCache();
				}
				else
				{
					int i = Helper.IndexOfServerRouteInfo(this.liveAvailableRoutes, routeId);

					if (i >= 0)
					{
						if (!available)
						{
							ServerRouteInfo[] newLiveAvailableRoutes = new ServerRouteInfo[liveAvailableRoutes.Length - 1];

							Array.Copy(liveAvailableRoutes, 0, newLiveAvailableRoutes, 0, i);
							Array.Copy(liveAvailableRoutes, i + 1, newLiveAvailableRoutes, i, newLiveAvailableRoutes.Length - i);

							this.liveAvailableRoutes = newLiveAvailableRoutes;
							ClearPlannedRoutesCache();
						}
					}
					else
					{
						if (available)
						{
							ServerRouteInfo[] newLiveAvailableRoutes = new ServerRouteInfo[liveAvailableRoutes.Length + 1];

							liveAvailableRoutes.CopyTo(newLiveAvailableRoutes, 0);
							newLiveAvailableRoutes[newLiveAvailableRoutes.Length - 1] = new ServerRouteInfo(routeId, publishedAtUtc);
							this.liveAvailableRoutes = newLiveAvailableRoutes;
							ClearPlannedRoutesCache();
						}
					}
				}
				

				if (this.liveUnAvailableRoutes == null)
				{
					if (!available)
						this.liveUnAvailableRoutes = new ServerRouteInfo[] {new ServerRouteInfo(routeId, publishedAtUtc)};
					ClearPlannedRoutesCache();
				}
				else
				{
					int i = Helper.IndexOfServerRouteInfo(this.liveUnAvailableRoutes, routeId);

					if (i >= 0)
					{
						if (available)
						{
							ServerRouteInfo[] newLiveUnAvailableRoutes = new ServerRouteInfo[liveUnAvailableRoutes.Length - 1];

							Array.Copy(liveUnAvailableRoutes, 0, newLiveUnAvailableRoutes, 0, i);
							Array.Copy(liveUnAvailableRoutes, i + 1, newLiveUnAvailableRoutes, i, newLiveUnAvailableRoutes.Length - i);

							this.liveUnAvailableRoutes = newLiveUnAvailableRoutes;
							ClearPlannedRoutesCache();
						}
					}
					else
					{
						if (!available)
						{
							ServerRouteInfo[] newLiveUnAvailableRoutes = new ServerRouteInfo[liveUnAvailableRoutes.Length + 1];

							liveUnAvailableRoutes.CopyTo(newLiveUnAvailableRoutes, 0);
							newLiveUnAvailableRoutes[newLiveUnAvailableRoutes.Length - 1] = new ServerRouteInfo(routeId, publishedAtUtc);
							this.liveUnAvailableRoutes = newLiveUnAvailableRoutes;
							ClearPlannedRoutesCache();
						}
					}
				}
			}
		}
		#endregion

		#region public void UpdateLiveAvailabilityInfo(ServerRouteInfo[] liveAvailableRoutes, ServerRouteInfo[] liveUnAvailableRoutes)
		public void UpdateLiveAvailabilityInfo(ServerRouteInfo[] liveAvailableRoutes, ServerRouteInfo[] liveUnAvailableRoutes)
		{
			lock (plannedRoutesCache)
			{
				bool dirty = false;

				if (!Helper.AreArraysEqual(this.liveAvailableRoutes, liveAvailableRoutes))
				{
					if (liveAvailableRoutes != null)
						liveAvailableRoutes = (ServerRouteInfo[]) liveAvailableRoutes.Clone();

					this.liveAvailableRoutes = liveAvailableRoutes;
					dirty = true;
				}

				if (!Helper.AreArraysEqual(this.liveUnAvailableRoutes, liveUnAvailableRoutes))
				{
					if (liveUnAvailableRoutes != null)
						liveUnAvailableRoutes = (ServerRouteInfo[]) liveUnAvailableRoutes.Clone();

					this.liveUnAvailableRoutes = liveUnAvailableRoutes;
					dirty = true;
				}

				if (dirty)
					ClearPlannedRoutesCache();
			}
		}
		#endregion

		#region private Hashtable dontForceDiscoverFor = new Hashtable();
		private Hashtable dontForceDiscoverFor = new Hashtable();
		#endregion

		public void IncommingConnectionFrom(string otherDeviceName)
		{
			try
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					DeviceEntry myDevice = settings.NetworkSettings.FindDevice(EPOApp.DeviceName);

					if (myDevice != null && myDevice.FindDestination(otherDeviceName) != null)
						return;
					
					lock (dontForceDiscoverFor)
					{
						if (dontForceDiscoverFor.Contains(otherDeviceName))
							return;

						this.dontForceDiscoverFor.Add(otherDeviceName, null);
					}

					DiscoverJob job = this.discoverJob;

					if (job != null)
						job.ForceDiscover();
				}
			}
			finally
			{
			}
		}

		/// <summary>
		/// Gets the planned route to a device
		/// </summary>
		/// <param name="destination">The destination device</param>
		/// <returns>The most efficient route (null if it can't route it)</returns>
		public PlannedRoute GetPlannedRouteTo(string destination)
		{
			try
			{
			
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					PlannedRoute cached;
					PlanInfo planInfo;

					lock (plannedRoutesCache)
					{
						object checkVersion = settings.Version;

						if (!Object.Equals(this.plannedRoutesCacheVersion, checkVersion))
						{
							ClearPlannedRoutesCache();
							this.plannedRoutesCacheVersion = checkVersion;
						}

						cached = (PlannedRoute) plannedRoutesCache[destination];

						if (cached != null)
							return cached;
						
						// if we have been checked no matter whatthe situation
						if (plannedRoutesCache.Contains(destination))
							return null;

						if (plannedRoutesPlanInfo == null)
						{
							IPlanningHelper planningHelper = new PlanningHelper(liveAvailableRoutes, liveUnAvailableRoutes);
							plannedRoutesPlanInfo = new PlanInfo(settings.NetworkSettings, planningHelper);
						}
						
						planInfo = plannedRoutesPlanInfo;
					}

					cached = planInfo.PlanBestRoute(EPOApp.DeviceName, destination);

					lock (plannedRoutesCache)
					{
						// make sure that it is up to date before we cache
						if (planInfo == plannedRoutesPlanInfo && !plannedRoutesCache.Contains(destination) && Object.Equals(settings.Version, this.plannedRoutesCacheVersion))
						{
							plannedRoutesCache.Add(destination, cached);
						}
					}

					return cached;
				}
			}
			finally
			{
			}
		}

		/// <summary>
		/// Checks to see if a resolve is up to date.  If not, it forces an updated.
		/// </summary>
		/// <param name="resolveName">The resolve name</param>
		/// <param name="postBoxName">The post box the resolve gets routed to</param>
		public void RegisterResolve(string resolveName, string postBoxName)
		{
			try
			{
				using (NetworkSettingsHolder settings = new NetworkSettingsHolder(this))
				{
					//--- find this device
					DeviceEntry thisDevice = settings.NetworkSettings.FindDevice(EPOApp.DeviceName);

					if (thisDevice == null) // this shouldn't happen in this function...
					{
						settings.GetWriteLock();
						thisDevice = settings.NetworkSettings.FindDevice(EPOApp.DeviceName, true);
						settings.ChangedNetworkSettings();
					}

					GlobalResolveEntry installGlobalResolveEntry = null;

					foreach (GlobalResolveEntry entry in thisDevice.InstalledGlobalResolves)
					{
						if (entry.Name.ToLower() == resolveName.ToLower())
						{
							installGlobalResolveEntry = entry;
							break;
						}
					}

					if (installGlobalResolveEntry != null && PostBoxName.AreNamesEqual(postBoxName, installGlobalResolveEntry.DestinationPostBox))
						// we are up to date... don't do anything
						return;

					// find the actual resolve entry (if any)
					GlobalResolveEntry resolveEntry = null;
					foreach (GlobalResolveEntry entry in thisDevice.GlobalResolves)
					{
						if (entry.Name.ToLower() == resolveName.ToLower())
						{
							resolveEntry = entry;
							break;
						}
					}

					//--- if it isn't up to date, update it
					// see if we need to create the install entry
					if (installGlobalResolveEntry == null)
					{
						settings.GetWriteLock();

						// search again
						foreach (GlobalResolveEntry entry in thisDevice.InstalledGlobalResolves)
						{
							if (entry.Name.ToLower() == resolveName.ToLower())
							{
								installGlobalResolveEntry = entry;
								break;
							}
						}

						if (installGlobalResolveEntry == null)
						{
							// create the install resolve entry
							installGlobalResolveEntry = new GlobalResolveEntry(resolveName, postBoxName);

							ArrayList newInstallResolves = new ArrayList(thisDevice.InstalledGlobalResolves);
							newInstallResolves.Add(installGlobalResolveEntry);
							thisDevice.InstalledGlobalResolves = (GlobalResolveEntry[]) newInstallResolves.ToArray(typeof(GlobalResolveEntry));

							if (resolveEntry == null)
							{
								// create the resolve entry
								resolveEntry = new GlobalResolveEntry(resolveName, postBoxName);

								ArrayList newResolves = new ArrayList(thisDevice.GlobalResolves);
								newResolves.Add(resolveEntry);
								thisDevice.GlobalResolves = (GlobalResolveEntry[]) newResolves.ToArray(typeof(GlobalResolveEntry));
							}

							//--- We changed the network settings.
							settings.ChangedNetworkSettings();
						}
					}

					else if (resolveEntry != null && PostBoxName.AreNamesEqual(resolveEntry.DestinationPostBox, installGlobalResolveEntry.DestinationPostBox))
					{
						// we need to update the resolve entry
						if (!Object.Equals(resolveEntry.DestinationPostBox, postBoxName))
						{
							settings.GetWriteLock();
							resolveEntry.DestinationPostBox = postBoxName;
							settings.ChangedNetworkSettings();
						}
					}
					
					if (!Object.Equals(installGlobalResolveEntry.DestinationPostBox, postBoxName))
					{
						settings.GetWriteLock();
						installGlobalResolveEntry.DestinationPostBox = postBoxName;
						settings.ChangedNetworkSettings();
					}

					// save if needed
					settings.SaveIfNeeded();

					//--- force update of resolve status
					PostBoxManager manager = this.postBoxManager;

					if (manager != null)
					{
						ResolveManager resMan = manager.ResolveManager;

						if (resMan != null)
							resMan.ForceRefresh();
					}
				}
			}
			finally
			{
			}
		}

		public override string ToString()
		{
			if (disposed)
				return string.Format("{0} [disposed]", base.ToString());

			return base.ToString();
		}
	}
}
