/*
 * Exposes the server's remote operations to clients: time and version queries, login, and running
 * actions. Login refuses to run while the static load state is set, and it decides from the
 * remoting caller's endpoint whether the client is really local. It then asks the security
 * provider plugin for a principal and builds a session that claims endpoints under that principal.
 * A session tied to a remoting caller is kept in a table keyed by caller and closed when that
 * caller's connection-closed event fires. Execute runs an action on the calling thread, while
 * ExecuteLong hands it to a long-invocation starter.
 */
using System;
using System.Threading;
using System.Security.Principal;

using EPO.Framework;
using EPO.Framework.Remoting;
using EPO.Framework.Security;
using EPO.Framework.Actions;
using EPO.Interfaces.Server;
using EPO.Interfaces.Security;
using EPO.Framework.Net;
using System.Collections;
using EPO.Interfaces.Server.Internal;

namespace EPOServerSvc
{
	/// <summary>
	/// Provides some amount of management over the EPO server.
	/// </summary>
	public class RemoteEPOServerSvc : EPOMBRObject, IEPOServer
    {
        /// <summary>
        /// Static, so one value is shared by every instance in the process; any non-null value
        /// makes CheckStarted reject logins.
        /// </summary>
        private static string loadState;
		/// <summary>
		/// The current load state of the EPO server, null to indicate that the server is finished loading.
		/// </summary>
		public static string LoadState
		{
			get { return loadState; }
			set { loadState = value; }
		}

        /// <summary>
        /// Formats the current load state into the loading message and throws it, so a client is
        /// told what the server is still doing; returns quietly once the state is null.
        /// </summary>
        private static void CheckStarted()
        {
            string ls = LoadState;
            if (ls != null)
            {
                string message = string.Format(Properties.Resources.EPOServer_LoadingMessage, ls);
                throw new ApplicationException(message);
            }
        }

        /// <summary>
        /// Gets the server's system time which clients can use for syncronization
        /// </summary>
        public DateTime ServerTime
        {
            // DateTime.Now is the server's local clock time, not UTC.
            get { return DateTime.Now; }
        }

		/// <summary>
		/// Implements <see cref="IEPOServer.VersionNumber"/>
		/// </summary>
        public Version VersionNumber
        {
            get { return SubversionInfo.Version; }
        }

		/// <summary>
		/// Implements <see cref="IEPOServer.VersionRevision"/>
		/// </summary>
        public string VersionRevision
        {
            get { return SubversionInfo.WCRevision; }
        }

		/// <summary>
		/// Implements <see cref="IEPOServer.VersionAdditionalInformation"/>
		/// </summary>
        public string VersionAdditionalInformation
        {
            // Null rather than an empty string when the build is not a beta.
            get {return SubversionInfo.IsBeta ? "Beta" : null; }
        }

		/// <summary>
		/// Implements <see cref="IEPOServer.ServerName"/>
		/// </summary>
        public string ServerName
        {
            get { return EPOApp.DeviceName; }
        }

		/// <summary>
		/// Gets a <see cref="EPOPrincipal"/> that you can use in your own applications to
        /// gain application to application authentication.
		/// </summary>
        public EPOPrincipal GetServerPrincipal()
        {
            return EPOPrincipal.ApplicationPrincipal;
        }

        /// <summary>
        /// Gets a list of roles supported by this server
        /// </summary>
        /// <remarks>
        /// This list may be different than the list of roles of the security provider
        /// because the server may only actually support a subset of the roles in the list
        /// </remarks>
        public Role[] InstalledRoles
        {
            get
            {
                EPOServerSvc s = EPOServerSvc.RunningInstance;
                // With no running instance an empty array is returned instead of null, so callers
                // can always enumerate the result.
                if (s == null)
                    return new Role[0];
                else
                    return s.InstalledRoles;
            }
        }

		/// <summary>
		/// Implements <see cref="IEPOServer.Login(UserPasswordHolder login"/>
		/// </summary>
        public IEPOServerClientSession Login(UserPasswordHolder login)
        {
            // Passes null options, which the full overload replaces with defaults, and client
            // version 0.
            return Login(login, null, 0);
        }
        public IEPOServerClientSession Login(UserPasswordHolder login, int ClientVersion)
        {
            return Login(login, null, ClientVersion);
        }

		/// <summary>
		/// Implements <see cref="IEPOServer.Login(UserPasswordHolder login, LoginOptions options)"/>
		/// </summary>
        public IEPOServerClientSession Login(UserPasswordHolder login, LoginOptions options, int ClientVersion)
        {
            // Null options become a default LoginOptions, so the rest of the method and the
            // security provider always receive an object.
            if (options == null)
            {
                options = new LoginOptions();
            }
            
			// Runs before the security provider is looked up, so no login gets as far as the
			// provider while the server is loading.
			CheckStarted();

            // find the security provider
            ISecurityProvider securityProvider = (ISecurityProvider)EPOApp.FindPlugin(typeof(ISecurityProvider));
            if (securityProvider == null)
            {
                EPOApp.LogE("Security provider plugin not found");
                throw new ApplicationException("There is no security provider plugin loaded in the server");
            }

            try
            {
                bool clientIsLocal;
                
                // The client's own claim stands only when the caller or its endpoint is unknown.
                clientIsLocal = login.ClientIsLocal;
                Caller caller = Configuration.Remoting.FetchCurrentCaller();
                if (caller != null)
                {
                    System.Net.IPEndPoint endPoint = caller.CallerIPEndPoint;
                    if (endPoint != null)
                    {
                        clientIsLocal = false;
                        EPOApp.LogI("User {0} is trying to connect from {1}", login.UserName, endPoint);
                        if (System.Net.IPAddress.IsLoopback(endPoint.Address))
                        {
                            clientIsLocal = true;
                        }
                        else
                        {
                            foreach (LocalIPAddress la in LocalIPAddress.All)
                            {
                                if (object.Equals(la.IPAddress, endPoint.Address))
                                {
                                    clientIsLocal = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        EPOApp.LogW("User {0} is trying to connect from an unknown source (caller has no ip address)", login.UserName);
                    }
                }
                else
                {
                    EPOApp.LogW("User {0} is trying to connect from an unknown source (caller is unknown)", login.UserName);
                }

                // Only logs a false claim of being local; a client that claimed to be remote but
                // turns out local is upgraded without a message.
                if (clientIsLocal != login.ClientIsLocal && login.ClientIsLocal)
                {
                    EPOApp.LogW("User {0} claimed to be logging in locally, we will ignore this as it is not true", login.UserName);
                }
                // Writes the server's verified result into the flags, so the security provider
                // sees that decision and not the client's.
                if (clientIsLocal)
                {
                    login.LoginFlags |= EPOLoginFlags.ClientIsLocal;
                }
                else
                {
                    login.LoginFlags &= ~EPOLoginFlags.ClientIsLocal;
                }

                bool claimAdmin = false;
                // An admin claim is made only when the security provider has no accounts, and the
                // login is an OS administrator using integrated security with login.ClientIsLocal
                // true.
                if (!securityProvider.HaveAccounts)
                {
                    if (login.OSAdministrator && login.UseIntegratedSecurity && login.ClientIsLocal)
                    {
                        login.LoginFlags |= EPOLoginFlags.ClaimAdmin;
                        claimAdmin = true;
                    }
                }

                EPOApp.LogI("User {0} is logging in stating: {1}", login.UserName, login.LoginFlags);
                string newLoginOptions = null;
                IPrincipal logOnPrincipal = securityProvider.Login(login, options, out newLoginOptions);
                EPOPrincipal epoLogOnPrincipal = logOnPrincipal as EPOPrincipal;
                login.ClearPassword();
                // If the admin claim produced an EPOPrincipal whose user id is zero or less, the
                // provider's new login options are dropped before the session is built.
                if (claimAdmin && epoLogOnPrincipal != null && epoLogOnPrincipal.EPOIdentity.UserId <= 0)
                {
                    newLoginOptions = null;
                }

                EPOServerClientSession session
                    = new EPOServerClientSession(this, logOnPrincipal, login, newLoginOptions);

                // Serves as a cleanup flag that stays non-null until every step in the inner try
                // succeeds, so the finally block closes the half-built session if ClaimEPoints or
                // ConnectedCaller throws.
                IEPOServerClientSession returnedSession = session;
                // Saves the caller's principals so they can be restored after ClaimEPoints runs
                // under the new user's identity.
                IPrincipal callPrincipal = System.Threading.Thread.CurrentPrincipal;
                EPOPrincipal epoPrincipal = EPOPrincipal.CurrentPrincipal;
                try
                {
                    if (epoLogOnPrincipal != null)
                    {
                        // The framework principal is replaced only when the provider returned an
                        // EPOPrincipal; otherwise the previous one stays in place during the
                        // claim.
                        EPOPrincipal.CurrentPrincipal = epoLogOnPrincipal;
                    }
                    Thread.CurrentPrincipal = logOnPrincipal;
                    try
                    {
                        // Runs while the logged-in principal is current, so endpoints are claimed
                        // as that user.
                        session.ClaimEPoints(options, clientIsLocal, "Clients");

                        if (caller != null)
                        {
                            // Throws if the connection offers no close event; the flag is still
                            // set at that point, so the session gets closed.
                            ConnectedCaller(caller, session);

                            returnedSession = null;
                        }

                        returnedSession = null; // don't dispose it in the finally block
                    }
                    finally
                    {
                        if (returnedSession != null)
                        {
                            session.SessionClosed();
                        }
                    }
                }
                finally
                {
                    // Restored even on failure, so the thread does not carry the new user's
                    // identity into later work.
                    Thread.CurrentPrincipal = callPrincipal;
                    EPOPrincipal.CurrentPrincipal = epoPrincipal;
                }
                EPOApp.LogI("Logged in user {0}", login.UserName);
                return session;
            }
            catch (Exception logOnError)
            {
                // Every failure, including a rejected login from the security provider, is logged
                // with the user name and rethrown with its original stack.
                EPOApp.LogE("Unable to login user {0}: {1}", login.UserName, logOnError);
                throw;
            }
        }

		/// <summary>
		/// Implements <see cref="IEPOServer.Execute"/>.
		/// </summary>
        public object Execute(EPOAction action)
        {
            try
            {
                // Returns the action's own result as is; failures are logged with the action and
                // then rethrown.
                return action.Execute();
            }
            catch (Exception error)
            {
                EPOApp.LogE("Error executing action {0}: {1}", action, error);
                throw;
            }
        }

		/// <summary>
		/// Implements <see cref="IEPOServer.ExecuteLong"/>.
		/// </summary>
        public IEPOServerLongInvokation ExecuteLong(EPOAction action)
        {
            // Passes this server and the action to EPOServerLongInvokation.Start and returns the
            // handle it produces.
            return EPOServerLongInvokation.Start(this, action);
        }

        /// <summary>
        /// Links the session to its caller so Environment_ConnectionClosed can close the session
        /// when the connection drops.
        /// </summary>
        private void ConnectedCaller(Caller caller, EPOServerClientSession session)
        {
            if (!caller.ProvidesConnectionClosedEvent)
            {
                throw new ApplicationException("The connection with the server does not provide a closing event");
            }
            // Subscribes before taking the lock; if the caller was already in the table, a handler
            // was attached earlier, so the new subscription is removed afterwards and one handler
            // remains, while the table entry now points at the newer session.
            caller.Environment.ConnectionClosed += new RemotingConnectionClosedHandler(Environment_ConnectionClosed);
            bool existAlready;
            lock (allSessionsByCaller)
            {
                existAlready = allSessionsByCaller.Contains(caller);
                allSessionsByCaller[caller] = session;
            }
            if (existAlready)
            {
                caller.Environment.ConnectionClosed -= new RemotingConnectionClosedHandler(Environment_ConnectionClosed);
            }
        }

        private void Environment_ConnectionClosed(Caller caller)
        {
            if (caller != null)
            {
                EPOServerClientSession session;
                // Lookup and removal share one lock so a concurrent login cannot interleave; a
                // caller missing from the Hashtable yields null.
                lock (allSessionsByCaller)
                {
                    session = (EPOServerClientSession)allSessionsByCaller[caller];
                    allSessionsByCaller.Remove(caller);
                }
                // Closes the session and unsubscribes only when the caller had a session in the
                // table.
                if (session != null)
                {
                    session.SessionClosed();
                    caller.Environment.ConnectionClosed -= new RemotingConnectionClosedHandler(Environment_ConnectionClosed);
                }
            }
        }

        /// <summary>
        /// Maps Caller to EPOServerClientSession; every access is made while holding a lock on the
        /// table itself.
        /// </summary>
        private Hashtable allSessionsByCaller = new Hashtable();
    }
}
