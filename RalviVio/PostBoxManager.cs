/*
 * Keeps the service's set of message postboxes, decides which routes are reported as available,
 * and keeps the postboxes under a total size limit. The constructor creates the system postboxes
 * and reloads every other directory postbox. It then sets the static instance, registers plugins,
 * creates the resolve, network and connector managers, and starts a background job. That job polls
 * `CheckIfClientsNeedNotifying` about every 500 ms. `SignalCheckIfClientsNeedNotifying` bumps a
 * version number, and `GetInfo` rebuilds its cached availability report only when that number
 * changed. `Get`, `GetAllPostBoxes` and `Dispose` share the postbox list under `lock(this)`. The
 * static `ReportException` methods store error messages through whichever instance is current.
 */
using System;
using EPO.Framework;
using System.Xml;
using System.Threading;
using System.Collections;
using EPO.Framework.Log;
using EPO.Framework.Probes;
using System.Globalization;
using EPO.Framework.Messaging;
using EPO.Framework.Plugins;
using EPO.Framework.Messaging.Clients;
using RalviVio.ConnectionHandlers;
using RalviVio.Extensions;

namespace RalviVio {
	/// <summary>
	/// One instance is meant to be current at a time: the constructor publishes itself in
	/// `thePostBoxManager`, and `Dispose` withdraws it.
	/// </summary>
	public sealed class PostBoxManager : IDisposable {

		private ExtensionListener extensionListener;
		/// <summary>
		/// Set to an OptimizedPostBox wrapper by the constructor; `InPostBox` refills it from `Get`
		/// if it is ever null.
		/// </summary>
		private PostBox inPostBox;
		/// <summary>
		/// Not set by the constructor; `ErrorPostBox` fills it on first use.
		/// </summary>
		private PostBox errorPostBox;

		/// <summary>
		/// Entries returned by `EPOApp.RegisterPlugin`, kept so `Dispose` can unregister them; each
		/// is set to null afterwards, so a second `Dispose` skips it.
		/// </summary>
		private PluginEntry messagingClientProviderPluginEntry = null;
		private PluginEntry localExtensionCommandsPluginEntry = null;
		private ResolveManager resolveManager = null;
		private NetworkManager networkManager = null;
		private bool disposed = false;
		/// <summary>
		/// Kept sorted by `LowerName` after the constructor and after each addition in `Get`; read
		/// and changed under `lock(this)` outside the constructor.
		/// </summary>
		private ArrayList postBoxes = new ArrayList();
		/// <summary>
		/// Name-to-postbox cache filled by `Get` under the exact string passed in. A name that
		/// `AreNamesEqual` matches but that is a different key falls through to the list scan and
		/// is then cached under its own key.
		/// </summary>
		private Hashtable postBoxesByName = new Hashtable();
		private MessagingClientProviderPlugin messagingClientProviderPlugin = null;

		private ConnectionHandlers.ResolveConnectorManager resolveConnectorManager;

		/// <summary>
		/// Read by the static `ReportException`; cleared by `Dispose` only while it still points at
		/// the instance being disposed.
		/// </summary>
		private static PostBoxManager thePostBoxManager;

		public PostBoxManager(RalviVio ralviVio) {
			string connectionString = ralviVio.UpdateLocalConnectionString;
			// A null or empty update connection string falls back to
			// `MessageManager.DefaultConnectionString`.
			if (connectionString == null || connectionString == "") {
				connectionString = MessageManager.DefaultConnectionString;
			}
			// Registered before any postbox is constructed below.
			PostBox.SetPostBoxManager(this);
			this.messagingClientProviderPlugin = new MessagingClientProviderPlugin(this, connectionString);
			this.extensionListener = new ExtensionListener(this);
			// Only the in postbox is wrapped in OptimizedPostBox here; the errors and void
			// postboxes are added as plain types.
			this.inPostBox = new PostBoxes.OptimizedPostBox(new PostBoxes.DirectoryPostBox(PostBoxName.SystemInPostBox));
			this.postBoxes.Add(this.inPostBox);
			this.postBoxes.Add(new PostBoxes.DirectoryPostBox(PostBoxName.SystemErrorsPostBox));
			this.postBoxes.Add(new PostBoxes.VoidPostBox(PostBoxName.SystemVoidPostBox));
			// Every other directory postbox on disk is reloaded through `CreatePostBox`. The three
			// system names added above are skipped, so the list holds no duplicates of them.
			foreach (string name in PostBoxes.DirectoryPostBox.GetAllPostBoxNames()) {
				if (!PostBoxName.AreNamesEqual(name, PostBoxName.SystemInPostBox) && !PostBoxName.AreNamesEqual(name, PostBoxName.SystemErrorsPostBox) && !PostBoxName.AreNamesEqual(name, PostBoxName.SystemVoidPostBox)) {
					using (LogHolder log = new LogHolder(this.GetType())) {
						log.LogI("Reading directory postbox {0}", name);
						this.postBoxes.Add(this.CreatePostBox(name));
					}
				}
			}
			InPostBox.AllowHandlersOnStore = false;
			// These `Get` calls put the system postboxes into `postBoxesByName`, creating the
			// commands and protocol-root postboxes if they were not on disk.
			// `resolveConnectorManager` is still null at this point, so `Get` skips
			// `TriggerUpdate`.
			Get(PostBoxName.SystemCommandsPostBox);
			Get(PostBoxName.SystemErrorsPostBox);
			Get(PostBoxName.SystemProtocolRootPostBox);
			Get(PostBoxName.SystemVoidPostBox);
			// The loading loop appended postboxes in directory order, so the list is sorted once
			// here.
			this.postBoxes.Sort(new PostBoxesSorter());
			// From here on, `ReportException` can reach this instance, including during the
			// remaining setup steps.
			PostBoxManager.thePostBoxManager = this;
			this.messagingClientProviderPluginEntry = EPOApp.RegisterPlugin(this.messagingClientProviderPlugin);
			this.resolveManager = new ResolveManager(this);
			this.networkManager = new NetworkManager(this, ralviVio.DiscoverOn);
			this.resolveConnectorManager = new ConnectionHandlers.ResolveConnectorManager(this);
			this.localExtensionCommandsPluginEntry = EPOApp.RegisterPlugin(new LocalExtensionCommandPlugin(this));
			// The initial signal makes the first poll build a report and compare it against the
			// null last-known routes.
			this.SignalCheckIfClientsNeedNotifying();
			CheckClientNotifyThread clientNotifyingThread = new CheckClientNotifyThread(this);
			clientNotifyingThread.Start();
		}

		/// <summary>
		/// Background poller: it waits 500 ms, stops if quit is signalled or the manager is
		/// disposed, and otherwise checks whether clients need notifying.
		/// </summary>
		private class CheckClientNotifyThread : EPO.Framework.Threading.BackgroundJob {
			private PostBoxManager postBoxManager;

			public CheckClientNotifyThread(PostBoxManager postBoxManager) {
				this.postBoxManager = postBoxManager;
			}

			protected override object Run() {
				for (;;) {
					bool needNotification = false;
					// `WaitOne` returns true when quit was signalled within the 500 ms, which ends
					// the job.
					if (this.QuitWaitHandle.WaitOne(500, false)) {
						break;
					}
					if (this.postBoxManager.IsDisposed) {
						break;
					}
					try {
						needNotification = this.postBoxManager.CheckIfClientsNeedNotifying();
					} catch {
						// A failing check counts as needing notification, so it only adds the
						// extra pause below; it does not end the job.
						needNotification = true;
					}
					// After a change, the job waits one more second, so polls following a change
					// are about 1.5 s apart instead of 0.5 s.
					if (needNotification) {
						if (this.QuitWaitHandle.WaitOne(1000, false)) {
							break;
						}
					}
				}
				return null;
			}

		}

		/// <summary>
		/// Finalizer path: with `disposing` false, postboxes and managers are left alone. The loop
		/// runs once, marking the instance disposed and unregistering the plugins.
		/// </summary>
		~PostBoxManager() {
			this.Dispose(false);
		}

		public void GotMessageServiceSettings(MessageServiceSettings messageServiceSettings) {
			// A local copy is taken because `Dispose` can null the field at the same time. Null
			// settings are ignored here, whereas `Dispose` itself calls `Setup(null)`.
			ExtensionListener extensionListener = this.extensionListener;
			if (extensionListener != null) {
				if (messageServiceSettings != null) {
					extensionListener.Setup(messageServiceSettings.ExtensionListener);
				}
			}
		}

		public PostBox InPostBox {
			get {
				PostBox value = this.inPostBox;
				if (value == null) {
					value = this.Get(PostBoxName.SystemInPostBox);
					this.inPostBox = value;
				}
				return value;
			}
		}

		public PostBox ErrorPostBox {
			get {
				PostBox value = this.errorPostBox;
				if (value == null) {
					value = this.Get(PostBoxName.SystemErrorsPostBox);
					this.errorPostBox = value;
				}
				return value;
			}
		}

		/// <summary>
		/// Called before a store. It does nothing when there is no network manager, when
		/// `MaximumPostBoxesSize` is 0 or less, or when the total is under the limit. Otherwise it
		/// drops the oldest messages across postboxes until the total falls below the limit.
		/// </summary>
		internal void CheckSpaceBeforeStore() {
			NetworkManager nm = this.networkManager;
			if (nm == null) {
				return;
			}
			long maximumSize = nm.MaximumPostBoxesSize;
			if (maximumSize <= 0) {
				return;
			}
			IList postBoxes = this.GetAllPostBoxes();
			if (postBoxes == null) {
				return;
			}

			// Parallel arrays: only postboxes whose info reports a count above zero are packed
			// into the first `nrPostBoxes` slots. A postbox whose `GetInfo` throws is silently
			// left out.
			PostBox.Info[] pbInfo = new PostBox.Info[postBoxes.Count];
			PostBox[] pb = new PostBox[pbInfo.Length];
			int nrPostBoxes = 0;
			long totalSize = 0;
			for (int i = 0; i < pbInfo.Length; i++) {
				if (this.IsDisposed) {
					return;
				}
				PostBox postBox = (PostBox) postBoxes[i];
				if (postBox != null) {
					try {
						PostBox.Info info = postBox.GetInfo();
						if (info != null && info.Count > 0) {
							totalSize += info.Size;
							pb[nrPostBoxes] = postBox;
							pbInfo[nrPostBoxes] = info;
							nrPostBoxes++;
						}
					} catch {
					}
				}
			}
			if (totalSize < maximumSize || nrPostBoxes == 0) {
				return;
			}
			// Each candidate is first told that space is low. If it returns true, its info is
			// reread, and a postbox that is now empty stops being a candidate. `totalSize` is not
			// recomputed in this pass.
			for (int i = 0; i < nrPostBoxes; i++) {
				if (pb[i] != null) {
					if (pb[i].NotifyWeAreLowInSpace()) {
						PostBox.Info info = pb[i].GetInfo();
						if (info == null || !(info.Count > 0)) {
							pb[i] = null;
						} else {
							pbInfo[i] = info;
						}
					}
				}
			}
			// Sorts the candidates by `OldestUtcComparer`, keeping `pb` aligned with `pbInfo`.
			Array.Sort(pbInfo, pb, 0, nrPostBoxes, PostBox.Info.OldestUtcComparer);

			while (totalSize >= maximumSize) {
				Exception storedException = null;
				bool droppedSomething = false;
				bool restart = false;
				for (int i = 0; i < nrPostBoxes; i++) {
					if (totalSize < maximumSize) {
						return;
					}
					if (this.IsDisposed) {
						return;
					}
					if (restart) {
						break;
					}
					PostBox pb_i = pb[i];
					if (pb_i != null) {
						try {
							while (true) {
								// A false result from `DropOldest` means nothing more can be
								// dropped from this postbox. Its whole recorded size leaves the
								// total, and it stops being a candidate.
								if (!pb_i.DropOldest()) {
									totalSize -= pbInfo[i].Size;
									if (totalSize < maximumSize) {
										return;
									}
									pb[i] = null;
									droppedSomething = true;
									break;
								}
								// The new total is the old total minus this postbox's previous
								// size plus its new size. Example: total 120, limit 100, postbox
								// at 30 drops a message and reports 20, so the total becomes 110.
								// That is still over the limit, so the loop continues.
								long previousSize = totalSize - pbInfo[i].Size;
								pbInfo[i] = pb_i.GetInfo();
								if (pbInfo[i] == null || pbInfo[i].Count == 0) {
									pb[i] = null;
								} else {
									previousSize += pbInfo[i].Size;
								}
								droppedSomething = true;
								// An unchanged total keeps dropping from the same postbox. A
								// changed total re-sorts the candidates. If another postbox then
								// takes slot i, the pass restarts from the first slot.
								if (totalSize != previousSize) {
									if (previousSize < maximumSize) {
										return;
									}
									totalSize = previousSize;
									Array.Sort(pbInfo, pb, 0, nrPostBoxes, PostBox.Info.OldestUtcComparer);
									if (pb[i] != pb_i) {
										restart = true;
										break;
									}
								}
							}
						} catch (Exception exception) {
							// A failing postbox is excluded, and its exception is kept for
							// rethrowing if a whole pass drops nothing.
							pb[i] = null;
							storedException = exception;
						}
					}
				}
				// A pass with no drops while still at or over the limit throws: either the last
				// stored exception or an ApplicationException.
				if (!droppedSomething) {
					if (totalSize >= maximumSize) {
						if (storedException != null) {
							throw storedException;
						} else {
							throw new ApplicationException("Unable to clear some space (maximum postboxes size reached)");
						}
					} else {
						return;
					}
				}
			}
		}

		public ResolveManager ResolveManager {
			get {
				return this.resolveManager;
			}
		}

		public ConnectionHandlers.ResolveConnectorManager ResolveConnectorManager {
			get {
				return this.resolveConnectorManager;
			}
		}

		public NetworkManager NetworkManager {
			get {
				return this.networkManager;
			}
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public bool IsDisposed {
			get {
				return this.disposed;
			}
		}

		/// <summary>
		/// Unregisters the local extension commands plugin first and the messaging client provider
		/// plugin last. Postboxes are stopped and disposed outside the lock, so their disposal
		/// never runs while this instance is locked.
		/// </summary>
		private void Dispose(bool disposing) {
			lock (this) {
				if (this.localExtensionCommandsPluginEntry != null) {
					EPOApp.UnregisterPlugin(this.localExtensionCommandsPluginEntry);
					this.localExtensionCommandsPluginEntry = null;
				}
			}
			for (;;) {
				ArrayList postBoxes;

				lock (this) {
					// Under the lock: the connector manager shuts down, each postbox starts
					// stopping, the extension listener is detached with `Setup(null)`, the resolve
					// and network managers are disposed, and the name cache is cleared. Then the
					// list is moved into a local copy.
					if (disposing) {

						if (resolveConnectorManager != null) {
							resolveConnectorManager.ShuttingDown();
							resolveConnectorManager = null;
						}

						foreach (PostBox postBox in this.postBoxes) {
							postBox.StartStopping();
						}

						ExtensionListener e = this.extensionListener;
						this.extensionListener = null;
						if (e != null) {
							e.Setup(null);
						}

						if (this.resolveManager != null) {
							this.resolveManager.Dispose();
							this.resolveManager = null;
						}

						if (this.networkManager != null) {
							this.networkManager.Dispose();
							this.networkManager = null;
						}

						this.postBoxesByName.Clear();

						postBoxes = new ArrayList(this.postBoxes);
						this.postBoxes.Clear();
					} else {
						postBoxes = new ArrayList();
					}
				}
				// Every postbox gets `StartStopping` before any one is disposed.
				foreach (PostBox postBox in postBoxes) {
					postBox.StartStopping();
				}
				foreach (PostBox postBox in postBoxes) {
					postBox.Dispose();
				}
				lock (this) {
					this.disposed = true;
					if (!disposing) {
						break;
					}
					// If `Get` added a postbox while the lock was released, the list is not empty
					// and another round disposes it. Once `disposed` is true, `CreatePostBox`
					// throws, so no new ones can appear.
					if (!(this.postBoxes.Count > 0)) {
						break;
					}
				}
			}
			lock (this) {
				if (this.messagingClientProviderPluginEntry != null) {
					EPOApp.UnregisterPlugin(this.messagingClientProviderPluginEntry);
					this.messagingClientProviderPluginEntry = null;
				}
			}

			// Cleared only when this instance is still the published one, so a newer manager stays
			// reachable.
			if (this == PostBoxManager.thePostBoxManager) {
				PostBoxManager.thePostBoxManager = null;
			}
		}

		/// <summary>
		/// Throws ObjectDisposedException once disposed. Otherwise returns a directory postbox
		/// wrapped in OptimizedPostBox.
		/// </summary>
		private PostBox CreatePostBox(string postBoxName) {
			if (this.disposed) {
				throw new ObjectDisposedException(this.GetType().Name);
			}
			PostBox value;
			value = new PostBoxes.DirectoryPostBox(postBoxName);
			value = new PostBoxes.OptimizedPostBox(value);

			return value;
		}

		/// <summary>
		/// Validates the name, then checks the name cache, then scans the list with
		/// `AreNamesEqual`, and finally creates a postbox. A new postbox is added, the list is
		/// re-sorted, and the connector manager is asked to `TriggerUpdate(false)`.
		/// </summary>
		public PostBox Get(string postBoxName) {
			PostBoxName.ThrowIfNotValid(postBoxName);
			lock (this) {
				PostBox value = this.postBoxesByName[postBoxName] as PostBox;
				if (value == null) {
					foreach (PostBox postBox in this.postBoxes) {
						if (PostBoxName.AreNamesEqual(postBoxName, postBox.Name)) {
							value = postBox;
							break;
						}
					}
					if (value == null) {
						value = this.CreatePostBox(postBoxName);
						this.postBoxes.Add(value);
						this.postBoxes.Sort(new PostBoxesSorter());
                        ResolveConnectorManager rcm = ResolveConnectorManager;
                        if (rcm != null)
                        {
                            rcm.TriggerUpdate(false);
                        }
					}
					// Caches whatever was found or created under the name exactly as the caller
					// gave it.
					this.postBoxesByName[postBoxName] = value;
				}
				return value;
			}
		}

		/// <summary>
		/// Orders postboxes by `LowerName` using `String.CompareTo`, which applies the current
		/// culture's comparison rules.
		/// </summary>
		private class PostBoxesSorter : IComparer {

			public int Compare(object x, object y) {
				PostBox x1 = (PostBox) x;
				PostBox y1 = (PostBox) y;

				return x1.LowerName.CompareTo(y1.LowerName);
			}

		}	

		public IList GetAllPostBoxes() {
			lock (this) {
				// Returns a shallow copy made under the lock, so callers can iterate it while
				// `Get` or `Dispose` change the list.
				return (IList) this.postBoxes.Clone();
			}
		}

		public IClient CreateClient() {
			return this.messagingClientProviderPlugin.CreateClient();
		}

		/// <summary>
		/// This routine checks whether there have been changes in the availability of routes (via our slave connectors),
		/// and whether the clients connected to us need to be notified of the changes
		/// </summary>
		/// <returns>true when communication with a client is active and clients may still need to be notified</returns>
		private bool CheckIfClientsNeedNotifying() {
			// The flag is read and cleared without `cachedInfoLock`. A signal arriving after the
			// clear sets it again, so the next poll checks once more.
			if (!this.clientsNeedNotifying) {
				return false;
			}
			bool needSync = false;

			this.clientsNeedNotifying = false;
			MessagingClientProviderPlugin clientPlugin = this.messagingClientProviderPlugin;

			// check plugin if any client needs notifying on state changes
			// - if this isn't the case we'll check for new clients in the next loop
			if (clientPlugin != null) {
				if (clientPlugin.CheckIfClientsNeedNotifying()) {
					needSync = true;
				}
			}
			// `GetInfo` rebuilds its report only when the version changed since the last cached
			// build; otherwise it returns the cached arrays themselves.
			ServerInfo serverInfo = this.GetInfo();
			ServerRouteInfo[] avail = serverInfo.AvailableRoutes;
			ServerRouteInfo[] unavail = serverInfo.UnavailableRoutes;

			// The last-known routes are kept as copies, so they do not share arrays with the
			// report cache.
			if (avail != null) {
				avail = (ServerRouteInfo[]) avail.Clone();
			}
			if (unavail != null) {
				unavail = (ServerRouteInfo[]) unavail.Clone();
			}
			// Any difference in either list updates the last-known routes, passes them to the
			// network manager, and signals the connector manager.
			bool changedHasAvailable = !Helper.AreArraysEqual(this.lastAvailableRoutes, avail) || !Helper.AreArraysEqual(this.lastUnavailableRoutes, unavail);
			if (changedHasAvailable) {
				needSync = true;
				this.lastAvailableRoutes = avail;
				this.lastUnavailableRoutes = unavail;
                NetworkManager nwManager = this.NetworkManager;
                if (nwManager != null)
                {
                    nwManager.UpdateLiveAvailabilityInfo(avail, unavail);
                }
				ConnectionHandlers.ResolveConnectorManager cm = this.ResolveConnectorManager;
                if (cm != null)
                {
                    // start up asynchronous build up of the cached availability info (the paths to
                    // other local resolvers)
                    cm.SignalAvailabilityMightBeChanged();
                }
			}
			return needSync;
		}

		/// <summary>
		/// Cachced status info that is valid only when clientsNeedNotifying says false.
		/// </summary>
		private ServerRouteInfo[] lastAvailableRoutes = null;

		/// <summary>
		/// Cachced status info that is valid only when clientsNeedNotifying says false.
		/// </summary>
		private ServerRouteInfo[] lastUnavailableRoutes = null;

		/// <summary>
		/// Invalidate the current 'clientsNeedNotifying' status and cached information
		/// </summary>
		public void SignalCheckIfClientsNeedNotifying() {
			// Bumping `validVersionNr` makes the next `GetInfo` rebuild, and a build already
			// running will not store its now-stale result.
			lock (this.cachedInfoLock) {
				this.clientsNeedNotifying = true;
				this.validVersionNr++;
			}
		}


		private bool clientsNeedNotifying = false;

		/// <summary>
		/// Lock dedicated to cached server info.
		/// </summary>
		private readonly object cachedInfoLock = new object();
        /// <summary>
        /// Starts different from `cachedVersionNr` (0 versus -1), so the first `GetInfo` always
        /// builds a report.
        /// </summary>
        private int validVersionNr = 0;
        private int cachedVersionNr = -1;
		private ServerRouteInfo[] cachedAvailableRoutes = null;
		private ServerRouteInfo[] cachedUnAvailableRoutes = null;
		private string[] cachedReachableDevices = null;
		private string[] cachedReachableByDevices = null;

		/// <summary>
		/// Build up an availability report from all known connectors.
		/// </summary>
		public ServerInfo GetInfo() {
			// Device name, version and settings-manager data are filled on every call. The route
			// and device arrays come from the cache unless the version changed.
			ServerInfo info = new ServerInfo();
			info.DeviceName = EPOApp.DeviceName;
			info.Version = typeof(RalviVio).Assembly.GetName().Version.ToString();

			// `evaluateInfoLock` serializes whole builds, while `cachedInfoLock` is held only for
			// short reads and writes. Because of this, `SignalCheckIfClientsNeedNotifying` is
			// never blocked by a running build.
			lock (this.evaluateInfoLock) {
				ResolveManager rm = this.resolveManager;
				if (rm == null) {
					info.SettingsManagerKnown = false;
					// With no resolve manager, the key is the literal "undetermined" and
					// `SettingsManagerKnown` is false.
					info.SettingsManagersKey = "undetermined";
				} else {
					info.SettingsManagerKnown = rm.SettingsManagerKnown;
					info.SettingsManagersKey = rm.SettingsManagerKey;
				}

				// check whether we need to evaluate the availability report cache - it could be
				// that it was updated while waiting for 'evaluateInfoLock'. Don't count on our
				// reason for being here because that may have changed.
				int localVersionNr;
				bool updateCache;
				
				lock (this.cachedInfoLock) {
					localVersionNr = this.validVersionNr;
					updateCache = (this.cachedVersionNr != this.validVersionNr);
					info.AvailableRoutes = this.cachedAvailableRoutes;
					info.UnavailableRoutes = this.cachedUnAvailableRoutes;
					info.ReachableDevices = this.cachedReachableDevices;
					info.ReachableByDevices = this.cachedReachableByDevices;
				}

				// make up a new availability report
				if (updateCache) {
					// Both the connector manager and `TcpListener` add their routes to one
					// builder. An empty builder yields null route arrays instead of calling
					// `Finish`.
					NetworkAvailabilityBuilder builder = new NetworkAvailabilityBuilder();
                    ConnectionHandlers.ResolveConnectorManager connectorManager = this.ResolveConnectorManager;
                    if (connectorManager != null)
                    {
                        connectorManager.BuildAvailabilityReport(builder);
                    }
					TcpListener.BuildAvailabilityReport(builder);

					ServerRouteInfo[] available;
					ServerRouteInfo[] unavailable;

					if (builder.IsEmpty) {
						available = null;
						unavailable = null;
					} else {
						builder.Finish(out available, out unavailable);
					}

					string[] resolverPaths;
					string[] loggerPaths;

					NetworkManager networkManager = this.NetworkManager;

                    if (networkManager != null)
                    {
                        networkManager.GetReachableDevices(available, unavailable, out resolverPaths, out loggerPaths);
                    }
                    else
                    {
                        resolverPaths = null;
                        loggerPaths = null;
                    }

					// Route filtering happens only when a network manager exists and both route
					// arrays are non-null. Otherwise the builder's arrays are reported unchanged.
					if (networkManager != null && available != null && unavailable != null) {
						// if we know the device names we'll determine all routes that target one of 
						// those devices. We can't do this for remainder unknown networks.
						// add our device to that list, because we want to pick up a possible SettingsManager
						// route to our own device, which may be a bit more complicated than anticipated in 
						// the NetWorkManager (which doesn't care about messaging routes!).
						ArrayList known = new ArrayList();

						if (resolverPaths != null) {
							// The own device is added to the known list only when `resolverPaths`
							// is non-null; all names are lowercased with the invariant culture and
							// de-duplicated.
							known.Add(EPOApp.DeviceName.ToLower(CultureInfo.InvariantCulture));
							for (int deviceNr = 0; deviceNr < resolverPaths.Length; deviceNr++) {
								string name = resolverPaths[deviceNr].ToLower(CultureInfo.InvariantCulture);
								if (!known.Contains(name)) {
									known.Add(name);
								}
							}
							for (int deviceNr = 0; deviceNr < loggerPaths.Length; deviceNr++) {
								string name = loggerPaths[deviceNr].ToLower(CultureInfo.InvariantCulture);
								if (!known.Contains(name)) {
									known.Add(name);
								}
							}
						}
						// Maps each route id to the list it belongs to and to its info. An id
						// present in both arrays ends up in the unavailable list, because that
						// loop runs second.
						Hashtable routeIdToArrayList = new Hashtable();
						Hashtable routeIdToRouteInfo = new Hashtable();

						ArrayList newAvailable = new ArrayList();
						ArrayList newUnavailable = new ArrayList();
						foreach (ServerRouteInfo routeInfo in available) {
							routeIdToArrayList[routeInfo.RouteId] = newAvailable;
							routeIdToRouteInfo[routeInfo.RouteId] = routeInfo;
						}
						foreach (ServerRouteInfo routeInfo in unavailable) {
							routeIdToArrayList[routeInfo.RouteId] = newUnavailable;
							routeIdToRouteInfo[routeInfo.RouteId] = routeInfo;
						}
						// Keeps only routes whose ids the network manager returns for the known
						// devices, in the returned order. Example: available A and B, unavailable
						// C, returned ids [C, A] gives available [A] and unavailable [C].
						foreach (Guid routeId in networkManager.GetAllKnownRouteIds((string[]) known.ToArray(typeof(string)))) {
							ArrayList aL = (ArrayList) routeIdToArrayList[routeId];
							if (aL != null) {
								ServerRouteInfo route = (ServerRouteInfo) routeIdToRouteInfo[routeId];
								if (route != null) {
									aL.Add(route);
								}
							}
						}
						available = (ServerRouteInfo[]) newAvailable.ToArray(typeof(ServerRouteInfo));
						unavailable = (ServerRouteInfo[]) newUnavailable.ToArray(typeof(ServerRouteInfo));
					}
					info.AvailableRoutes = available;
					info.UnavailableRoutes = unavailable;

					info.ReachableDevices = resolverPaths;
					info.ReachableByDevices = loggerPaths;

					lock (this.cachedInfoLock) {
						// The cache is updated only if no signal arrived during the build.
						// Otherwise the caller still gets this report, but the next call rebuilds.
						if (localVersionNr == this.validVersionNr) {
							this.cachedVersionNr = localVersionNr;
							this.cachedAvailableRoutes = info.AvailableRoutes;
							this.cachedUnAvailableRoutes = info.UnavailableRoutes;
							this.cachedReachableDevices = info.ReachableDevices;
							this.cachedReachableByDevices = info.ReachableByDevices;
						}
					}
				}
			}
			return info;
		}

		/// <summary>
		/// lock dedicated to evaluation of 'cached info'. Start-up may require a little effort.
		/// </summary>
		private readonly object evaluateInfoLock = new object();

		/// <summary>
		/// A null message yields null text. A failure while reading its text is replaced by a short
		/// description, so reporting still goes ahead.
		/// </summary>
		public static void ReportException(Exception ex, Message message) {
			string messageAsString;

			if (message == null) {
				messageAsString = null;
			} else {
				try {
					messageAsString = message.MessageAsString;
				} catch (Exception ex2) {
					messageAsString = String.Format("(Unable to determine message text: {0})", ex2.Message);
				}
			}
			PostBoxManager.ReportException(ex, messageAsString);
		}

		/// <summary>
		/// Builds an XML message whose data holds the error type, message, stack trace and original
		/// text, and stores it directly in the errors postbox. It does nothing when no manager is
		/// current, and any exception is swallowed.
		/// </summary>
		public static void ReportException(Exception ex, string message) {
			try {
				PostBoxManager postBoxManager = PostBoxManager.thePostBoxManager;
				if (postBoxManager != null) {
					PostBox errorPostBox = postBoxManager.Get(PostBoxName.SystemErrorsPostBox);
					XmlDocument doc = new XmlDocument();
					XmlElement messageEl = doc.CreateElement("message");
					XmlElement toEl = doc.CreateElement("to");
					XmlElement fromEl = doc.CreateElement("from");
					XmlElement deviceEl = doc.CreateElement("device");
					XmlElement dataEl = doc.CreateElement("data");
					XmlElement errorEl = doc.CreateElement("error");
					XmlElement stackEl = doc.CreateElement("stacktrace");
					XmlElement origEl = doc.CreateElement("origionalmessage");
					toEl.SetAttribute("postbox", PostBoxName.SystemErrorsPostBox);
					dataEl.SetAttribute("content-type", "RalviVio/Error");
					errorEl.SetAttribute("type", ex.GetType().FullName);
					errorEl.InnerText = ex.Message.ToString();
					stackEl.InnerText = ex.StackTrace.ToString();
					EPO.Framework.Xml.CDATAHelper.AppendCDataNode(origEl, message);
					// The `defaultFromDevice` app setting, when present, overrides the device name
					// placed in the `from` element.
					string deviceName = System.Configuration.ConfigurationManager.AppSettings["defaultFromDevice"];
					if (deviceName == null) {
						deviceName = EPOApp.DeviceName;
					}
					deviceEl.InnerText = deviceName;
					// The `u` format writes the UTC time in universal sortable form.
					deviceEl.SetAttribute("senton", System.DateTime.Now.ToUniversalTime().ToString("u"));
					doc.AppendChild(messageEl);
					messageEl.AppendChild(toEl);
					messageEl.AppendChild(dataEl);
					dataEl.AppendChild(errorEl);
					dataEl.AppendChild(stackEl);
					dataEl.AppendChild(origEl);
					messageEl.AppendChild(fromEl);
					fromEl.AppendChild(deviceEl);
					errorPostBox.DirectStore(new Message(doc.OuterXml));
				}
			} catch {
				// best effort - we're working on an exceptional path and may have
				// been called by a thread that will properly abort by itself.
			}
		}

		#region Debug Output

		/// <summary>
		/// Lists each postbox with a two-character index, its message count and its name. Empty
		/// postboxes are written in dark gray, and connector and TCP listener debug output follows.
		/// </summary>
		public void WriteDebugOutput(int level) {
			Output.WriteLine("Debug output level {0}", level);
			
			IList postBoxes = this.GetAllPostBoxes();
			for (int i = 0; i < postBoxes.Count; i++) {
				PostBox postBox = (PostBox) postBoxes[i];
				int messages = postBox.Count;
				string postBoxNr = i.ToString(CultureInfo.InvariantCulture);
				if (postBoxNr.Length < 2) {
					postBoxNr = " " + postBoxNr;
				}
				string messagesNr = messages.ToString(CultureInfo.InvariantCulture);
				if (messages == 0) {
					using (new EPO.Framework.Console.UsingForeColor(ConsoleColor.DarkGray)) {
						Output.WriteLine("PB {0}: {2} {1}", postBoxNr, postBox.Name, messagesNr);
						postBox.OutputDebugInfo(level);
					}
				} else {
					Output.WriteLine("PB {0}: {2} {1}", postBoxNr, postBox.Name, messagesNr);
					postBox.OutputDebugInfo(level);
				}
			}

            ConnectionHandlers.ResolveConnectorManager connectorManager = this.ResolveConnectorManager;

            if (connectorManager != null)
            {
                connectorManager.OutputDebugInfo(level);
            }
			
			TcpListener.OutputAllDebugInfo(level);
		}
		
		#endregion

        /// <summary>
        /// Sums message counts and kilobyte sizes over all postboxes, sending a measurement only
        /// when sending is requested and the totals differ from the last ones sent. Whenever the
        /// `epo/data/in` postbox exists, it also stores a heartbeat.
        /// </summary>
        internal void GatherSelfData(bool sendData) {
            int messagesCount = 0;
            long messagesSize = 0;
            string rootMetaData = "EPOMetaData";
            
            PostBox postBox = null;
            IList postBoxes = this.GetAllPostBoxes();
            for (int i = 0; i < postBoxes.Count; i++) {
                PostBox pb = (PostBox)postBoxes[i];
                if (pb.LowerName == "epo/data/in") {
                    postBox = pb;
                }
                PostBox.Info info = pb.GetInfo();
                messagesCount += info.Count;
                // Each postbox's size is rounded up to whole kilobytes: 1 byte counts as 1, 1024
                // as 1, and 1025 as 2.
                messagesSize += ((info.Size + 1023) / 1024);
            }
            if (messagesCount == this.totalMessagesCount && messagesSize == this.totalMessagesSize) {
                sendData = false;
            }
            if (postBox != null) {
                if (sendData) {
                    // The remembered totals change only when a measurement is actually stored.
                    this.totalMessagesSize = messagesSize; 
                    this.totalMessagesCount = messagesCount; 
                    Message message = new Message();

                    System.Collections.Generic.List<EPO.Framework.Probes.Measurements.Measurement> measurements = new System.Collections.Generic.List<EPO.Framework.Probes.Measurements.Measurement>();
                    EPO.Framework.Probes.Measurements.GenericNumberMeasurement m = new EPO.Framework.Probes.Measurements.GenericNumberMeasurement();
                    m.TimeStamp = System.DateTime.Now;
                    m.Number = totalMessagesCount;
                    m.DataKeyRoot = rootMetaData;
                    m.Key = "TotalNumberMessagesInPostBoxes";
                    measurements.Add(m);

                    m = new EPO.Framework.Probes.Measurements.GenericNumberMeasurement();
                    m.TimeStamp = System.DateTime.Now;
                    m.Number = totalMessagesSize;
                    m.DataKeyRoot = rootMetaData;
                    m.Key = "TotalSizeOfMessagesInPostBoxes";
                    measurements.Add(m);

                    message.SetData(EPO.Framework.Probes.Messages.MeasurementMessageData.CreateDefault(measurements.ToArray()));
                    message.To.PostBox = "EPO/Data/In";
                    message.Priority = Message.PriorityLevel.Low;
                    postBox.Store(message);
                }
                // The heartbeat names the two measurement keys and expires after 30 minutes; it is
                // stored even when no measurement was sent.
                EPO.Framework.Probes.Messages.HeartbeatMessageData heartBeatData = new EPO.Framework.Probes.Messages.HeartbeatMessageData();
                heartBeatData.Add(new string[] { rootMetaData + "/TotalNumberMessagesInPostBoxes" });
                heartBeatData.Add(new string[] { rootMetaData + "/TotalSizeOfMessagesInPostBoxes" });
                heartBeatData.SourceId = rootMetaData + "MsgSvc";
                heartBeatData.TimeStamp = System.DateTime.Now;
                Message heartBeatMessage = new Message();
                heartBeatMessage.SetData(heartBeatData);
                heartBeatMessage.To.PostBox = "EPO/Data/In";
                heartBeatMessage.ExpireTimeout = TimeSpan.FromMinutes(30);
                postBox.Store(heartBeatMessage);
            }
        }

        /// <summary>
        /// Totals from the last sent measurement. Starting at zero, an empty system sends no
        /// measurement on its first call, only the heartbeat.
        /// </summary>
        int totalMessagesCount = 0;
        long totalMessagesSize = 0;

    }

}
