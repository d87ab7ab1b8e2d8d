/*
 * Serves messaging clients whose operations go straight to an in-process PostBoxManager, reporting
 * "internal" as both source names. The provider hands out PBMClient instances. Each one registers
 * itself in a list of weak references when it is built and removes itself on Dispose, so the
 * provider never keeps a client alive. CheckIfClientsNeedNotifying fetches one ServerInfo snapshot
 * from the manager and passes it to every live client. Each client compares that snapshot with the
 * last one it saw and calls back its settings-manager and network-availability watchers. Message
 * operations forward to named post boxes of the shared manager.
 */
using System;
using System.Collections;

using EPO.Framework.Extensions;
using EPO.Framework.Console;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Messaging.Encryption;

using RalviVio.ConnectionHandlers;

namespace RalviVio
{
	public class MessagingClientProviderPlugin : IMessagingClientProviderPlugin
	{
		public MessagingClientProviderPlugin (PostBoxManager manager, string defaultConnectionString)
		{
			this.manager = manager;
			this.defaultConnectionString = defaultConnectionString;
		}

		/// <summary>
		/// Returns true if any live client raised a notification. It walks the list backwards so
		/// that RemoveAt on dead or disposed entries does not shift items not yet visited. The
		/// manager's info is fetched at most once, and only when a live client exists, so every
		/// client compares against the same snapshot. Client callbacks run while this list's lock
		/// is held.
		/// </summary>
		public bool CheckIfClientsNeedNotifying()
		{
            ServerInfo info = null;
            bool needed = false;
            lock (weakReferencedClients)
            {
                for (int i = weakReferencedClients.Count - 1; i >= 0; i--)
                {
                    WeakReference wr = (WeakReference)(weakReferencedClients[i]);
                    if (wr == null || !wr.IsAlive)
                    {
                        weakReferencedClients.RemoveAt(i);
                        continue;
                    }
                    PBMClient client = (PBMClient)wr.Target;
                    if (client == null || client.Disposed)
                    {
                        weakReferencedClients.RemoveAt(i);
                        continue;
                    }
                    if (info == null)
                    {
                        info = manager.GetInfo();
                    }
                    if (client.CheckIfNeedNotifying(info))
                    {
                        needed = true;
                    }
                }
            }
            return needed;
		}

		/// <summary>
		/// Called from the PBMClient constructor. It prunes collected or disposed entries before
		/// appending, so the list does not fill up with dead references between notification
		/// checks.
		/// </summary>
		private void Created(IClient client)
		{
			lock (weakReferencedClients)
			{
				for (int i = weakReferencedClients.Count - 1; i >= 0; i--)
				{
					WeakReference wr = (WeakReference)(weakReferencedClients[i]);
					if (wr == null || !wr.IsAlive)
					{
						weakReferencedClients.RemoveAt(i);
						continue;
					}
					PBMClient c = (PBMClient)wr.Target;
					if (c == null || c.Disposed)
					{
						weakReferencedClients.RemoveAt(i);
						continue;
					}
				}
				weakReferencedClients.Add(new WeakReference(client));
			}
		}

		/// <summary>
		/// Called from PBMClient.Dispose. It removes the given client together with any dead or
		/// disposed entries, and it does nothing harmful if the client was already pruned.
		/// </summary>
		private void Disposed(IClient client)
		{
			lock (weakReferencedClients)
			{
				for (int i = weakReferencedClients.Count - 1; i >= 0; i--)
				{
					WeakReference wr = (WeakReference)(weakReferencedClients[i]);
					if (wr == null || !wr.IsAlive)
					{
						weakReferencedClients.RemoveAt(i);
						continue;
					}
					PBMClient c = (PBMClient)wr.Target;
					if (c == null || c.Disposed || c == client)
					{
						weakReferencedClients.RemoveAt(i);
						continue;
					}
				}
			}
		}

        /// <summary>
        /// Returns null once the manager is gone. Otherwise a client is created in two cases:
        /// connectionString is null and the key is the default encryption key, or connectionString
        /// equals defaultConnectionString (which is also true when both are null). For example,
        /// ConnectTo(null, defaultKey) yields a client, while any string other than
        /// defaultConnectionString yields null. The key is not used beyond this test.
        /// </summary>
        public IClient ConnectTo(string connectionString, byte[] encryptionKey)
		{
			if (manager == null || manager.IsDisposed)
				return null;

			if (!(connectionString != null || !Configuration.IsDefaultEncryptionKey(encryptionKey))
                || object.Equals(defaultConnectionString, connectionString))
			{
				return CreateClient();
			}
			return null;
		}


		public IClient CreateClient()
		{
			return new PBMClient(this, manager);
		}




		private PostBoxManager manager;
	    private string defaultConnectionString;

	    /// <summary>
	    /// Holds WeakReference objects to PBMClient instances, and also serves as the lock that
	    /// guards itself in every method that touches it.
	    /// </summary>
	    private ArrayList weakReferencedClients = new ArrayList();

		/// <summary>
		/// A client bound directly to the manager that keeps the last ServerInfo it saw and two
		/// copy-on-write watcher lists.
		/// </summary>
		private class PBMClient : IClient
		{
			public PBMClient (MessagingClientProviderPlugin provider, PostBoxManager manager)
			{
				this.provider = provider;
				this.manager = manager;
                
				provider.Created(this);
			}

            /// <summary>
            /// When there is no baseline yet, the call only stores the snapshot and returns false.
            /// A changed SettingsManagersKey sets notify, but if the new info says the settings
            /// manager is not yet known, that notification is postponed through
            /// previousNofitySettingsManagerKey. A change in either route array sets
            /// notifyExplicitly. Comparison and baseline update happen under clientNotifyLock,
            /// while watcher calls happen outside it.
            /// </summary>
            public bool CheckIfNeedNotifying(ServerInfo serverInfo)
            {
                bool notify = false;
                bool notifyExplicitly;

                lock (clientNotifyLock)
                {
                    if (previousServerInfo == null)
                    {
                        previousServerInfo = serverInfo;
                        return false;
                    }
                    notify = !object.Equals(serverInfo.SettingsManagersKey, previousServerInfo.SettingsManagersKey);
                    notifyExplicitly = !Helper.AreArraysEqual(serverInfo.UnavailableRoutes, previousServerInfo.UnavailableRoutes)
                        || !Helper.AreArraysEqual(serverInfo.AvailableRoutes, previousServerInfo.AvailableRoutes);
                    previousServerInfo = serverInfo;
                    // A postponed change is raised now even if the key has not changed again. For
                    // example, if the key changes while the settings manager is unknown, the next
                    // call made with it known still notifies.
                    if (previousNofitySettingsManagerKey)
                    {
                        notify = true;
                        previousNofitySettingsManagerKey = false;
                    }
                    if (notify)
                    {
                        if (!serverInfo.SettingsManagerKnown)
                        {
                            previousNofitySettingsManagerKey = true;
                            notify = false;
                        }
                    }
                }
                ICollection watchers;
                if (notify)
                {
                    // The Begin and End methods replace the list instead of modifying it, so
                    // iterating this snapshot outside the lock is unaffected by concurrent
                    // subscriptions.
                    lock (watchersLock)
                    {
                        watchers = settingsManagersWatchers;
                    }
                    foreach (IClientSettingsManagersWatcher watcher in watchers)
                    {
                        // A failing watcher is ignored so that the remaining watchers still get
                        // called.
                        try
                        {
                            watcher.WeHaveNewSettingsManagers(serverInfo.SettingsManagersKey);
                        }
                        catch
                        {
                        }
                    }
                }
                if (notifyExplicitly)
                {
                    // The resolve connector manager is told about route changes before the
                    // availability watchers are called.
                    ResolveConnectorManager rcm = manager.ResolveConnectorManager;
                    if (rcm != null)
                    {
                        rcm.InformOfAvailabilityChanges();
                    }

                    lock (watchersLock)
                    {
                        watchers = networkAvailabilityWatchers;
                    }
                    foreach (IClientNetworkAvailabilityWatcher watcher in watchers)
                    {
                        try
                        {
                            watcher.WeHaveNewAvailabilityInfo(serverInfo.AvailableRoutes, serverInfo.UnavailableRoutes);
                        }
                        catch
                        {
                        }
                    }
                }
                return notify || notifyExplicitly;
            }

			/// <summary>
			/// RedirectStdOutTo is a static setting. It points to the HTML collector only while
			/// WriteDebugOutput runs and is restored in finally even if that call throws.
			/// </summary>
			public string GetDebugOutputAsHtml(int level)
			{
                OutputRedirector oldRedirect = OutputWriter.RedirectStdOutTo;
                OutputToHtmlRedirector htmlRedirect = new OutputToHtmlRedirector(false, null);
                try
                {
                    OutputWriter.RedirectStdOutTo = htmlRedirect;
                    manager.WriteDebugOutput(level);
                }
                finally
                {
                    OutputWriter.RedirectStdOutTo = oldRedirect;
                }
			    return htmlRedirect.ToString();
			}

			public Message ExtractMessage(string postBoxName)
			{
				return manager.Get(postBoxName).Extract();
			}

		    public void Flush(String postBoxName)
		    {
                manager.Get(postBoxName).Flush();
		    }

		    /// <summary>
		    /// Sending means storing into PostBoxName.SystemInPostBox of the shared manager.
		    /// </summary>
		    public void SendMultiple(Message[] messages, ref int numberSent, bool[] haveSent)
			{
				StoreMultiple(messages, PostBoxName.SystemInPostBox, ref numberSent, haveSent);
			}

			public void Send(Message message)
			{
				Store(message, PostBoxName.SystemInPostBox);
			}

            public bool ThreadSafe
            {
                get { return true; }
            }



            public bool CloseDetected
            {
                get
                {
                    // The field is read once into a local so that a concurrent Dispose clearing it
                    // cannot null it between the check and the use; the store and query methods
                    // below do the same.
                    PostBoxManager manager = this.manager;
                    if (manager == null || manager.IsDisposed)
                        return true;
                    return false;
                }
            }

            public bool AllowClose
            {
                get { return true; }
            }


            /// <summary>
            /// Throws ObjectDisposedException once the manager is gone; otherwise it reports each
            /// post box's name and message count.
            /// </summary>
            public PostBoxListResult[] ListPostBoxes()
            {
                PostBoxManager manager = this.manager;
                if (manager == null || manager.IsDisposed)
                    throw new ObjectDisposedException("PostboxManager is shutting down");

                ArrayList results = new ArrayList();
                foreach (PostBox box in manager.GetAllPostBoxes())
                {
                    results.Add(new PostBoxListResult(box.Name, box.Count));
                }

                return (PostBoxListResult[])results.ToArray(typeof(PostBoxListResult));
            }

			/// <summary>
			/// haveStored needs at least messages.Length slots and is cleared first, even when the
			/// method then throws for a disposed manager. Every message is attempted, and the first
			/// exception is kept and rethrown after the loop so callers can see which messages
			/// succeeded. For example, three messages where the second fails give haveStored
			/// {true,false,true} and numberStored 2, followed by the exception.
			/// </summary>
			public void StoreMultiple(Message[] messages, string postBoxName, ref int numberStored, bool[] haveStored)
			{
				for (int i = 0; i < messages.Length; ++i)
				{
					haveStored[i] = false;
				}
				PostBoxManager manager = this.manager;
				if (manager == null || manager.IsDisposed)
					throw new ObjectDisposedException("PostboxManager is shutting down");
    
				numberStored = 0;
				if (messages.Length == 0)
					return;
				PostBox p = manager.Get(postBoxName);
                Exception exception = null;
                for (int i = 0; i < messages.Length; ++i)
                {
                    try
                    {
                        p.DirectStore(messages[i]);
                        haveStored[i] = true;
                        numberStored++;
                    }
                    catch (Exception e)
                    {
                        if (exception == null) exception = e;
                    }
                }
                if (exception != null) throw exception;
			}

			public void Store(Message message, string postBoxName)
			{
				PostBoxManager manager = this.manager;
				if (manager == null || manager.IsDisposed)
					throw new ObjectDisposedException("PostboxManager is shutting down");

				PostBox p = manager.Get(postBoxName);
				p.DirectStore(message);
			}


			public void RegisterResolve(string resolveName, string postBoxName)
			{
				PostBoxManager manager = this.manager;
				if (manager == null || manager.IsDisposed)
					throw new ObjectDisposedException("PostboxManager is shutting down");
				manager.NetworkManager.RegisterResolve(resolveName, postBoxName);
			}


            public ServerInfo GetInfo()
            {
                PostBoxManager manager = this.manager;
                if (manager == null || manager.IsDisposed)
                    throw new ObjectDisposedException("PostboxManager is shutting down");
                return manager.GetInfo();
            }


			public string LocalSource
			{
				get { return "internal"; }
			}

			public string RemoteSource
			{
				get { return "internal"; }
			}

			/// <summary>
			/// Marks the client disposed before clearing its references so that provider pruning
			/// skips it. Clearing the provider field first means a second Dispose skips the
			/// unregister call.
			/// </summary>
			public void Dispose()
			{
				Disposed = true;
				MessagingClientProviderPlugin provider = this.provider;
				this.provider = null;
				manager = null; 
				if (provider != null)
				    provider.Disposed(this);
			}

			public bool IsConnected()
			{
				return manager != null && !manager.IsDisposed;
			}

			/// <summary>
			/// Post box watching is not supported, so callers get false.
			/// </summary>
			public bool BeginWatchPostBox(String postboxName, IClientPostBoxWatcher watcher)
			{
				return false;
			}

			public void EndWatchPostBox(String postboxName, IClientPostBoxWatcher watcher)
			{
				return;
			}


		    /// <summary>
		    /// A new list replaces the old one so that snapshots taken in CheckIfNeedNotifying stay
		    /// unchanged. Removing a watcher that is not registered changes nothing.
		    /// </summary>
		    public void EndWatchSettingsManagers(IClientSettingsManagersWatcher watcher)
		    {
                lock (watchersLock)
                {
                    settingsManagersWatchers = new ArrayList(settingsManagersWatchers);
                    settingsManagersWatchers.Remove(watcher);
                }
            }


		    public void EndWatchNetworkAvailability(IClientNetworkAvailabilityWatcher watcher)
		    {
		        lock (watchersLock)
		        {
		            networkAvailabilityWatchers = new ArrayList(networkAvailabilityWatchers);
		            networkAvailabilityWatchers.Remove(watcher);
		        }
		    }


		    /// <summary>
		    /// Seeds the baseline under the same lock that CheckIfNeedNotifying uses, so the first
		    /// check after subscribing compares against it instead of only recording a baseline.
		    /// </summary>
		    public bool BeginWatchNetworkAvailability(IClientNetworkAvailabilityWatcher watcher)
            {
                lock (clientNotifyLock)
                {
                    if (previousServerInfo == null)
                    {
                        previousServerInfo = manager.GetInfo();
                    }
                }
                lock (watchersLock)
                {
                    networkAvailabilityWatchers = new ArrayList(networkAvailabilityWatchers);
                    networkAvailabilityWatchers.Add(watcher);
                }
                return true;
            }

            /// <summary>
            /// Uses the same baseline seeding as BeginWatchNetworkAvailability. Adding the same
            /// watcher twice means it gets called twice.
            /// </summary>
            public bool BeginWatchSettingsManagers(IClientSettingsManagersWatcher watcher)
            {
                lock (clientNotifyLock)
                {
                    if (previousServerInfo == null)
                    {
                        previousServerInfo = manager.GetInfo();
                    }
                }
                lock (watchersLock)
                {
                    settingsManagersWatchers = new ArrayList(settingsManagersWatchers);
                    settingsManagersWatchers.Add(watcher);
                }
                return true;
            }

		    public bool RegisterExtensionCommands(int commandNumber, int commandMask, IExtensionCommandHandler commandHandler)
		    {
		        return false;
		    }

		    /// <summary>
		    /// clientNotifyLock guards previousServerInfo and the postponed flag, and watchersLock
		    /// guards the replacement of the two watcher lists.
		    /// </summary>
		    private readonly object clientNotifyLock = new object();
		    private readonly object watchersLock = new object();
            private ServerInfo previousServerInfo = null;
            /// <summary>
            /// Set when a SettingsManagersKey change arrived while the settings manager was
            /// unknown, so that a later check still reports it.
            /// </summary>
            private bool previousNofitySettingsManagerKey = false;

		    /// <summary>
		    /// Public so the provider can prune disposed clients from its list.
		    /// </summary>
		    public bool Disposed = false;

            private ArrayList networkAvailabilityWatchers = new ArrayList();
            private ArrayList settingsManagersWatchers = new ArrayList();


		    private MessagingClientProviderPlugin provider;
			private PostBoxManager manager;
		}
	}
}
