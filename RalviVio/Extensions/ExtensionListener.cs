/*
 * Runs a TCP listener that accepts extension connections, filters peers by the configured allowed
 * IP ranges, and dispatches each received request to the first plugin that claims its command
 * number. Setup compares new settings with the current ones and rebinds the socket only when the
 * enabled flag, the port or the bind address changes; a change to the allow list alone just swaps
 * the settings that accept callbacks read. Accepting runs as a chain of asynchronous AcceptSocket
 * calls, and each call schedules the next while its listener is still the current one, so
 * replacing the listener ends the old chain.
 */
using System;
using System.Net.Sockets;
using System.Net;
using EPO.Framework.Log;
using EPO.Framework;
using EPO.Framework.Extensions;
using EPO.Framework.Extensions.Communications;
using EPO.Framework.Messaging.Settings;
using EPO.Framework.Net;

namespace RalviVio.Extensions
{
    public class ExtensionListener
    {
        // The private members

        private readonly PostBoxManager postBoxManager;
        /// <summary>
        /// Settings currently in force; accept callbacks read this without locking, and it is reset
        /// to null when Setup fails.
        /// </summary>
        private MessageServiceSettings.ExtensionListenerInfo info;
        /// <summary>
        /// Current listening socket; each accept callback compares its own listener against this
        /// field to decide whether to keep accepting.
        /// </summary>
        private System.Net.Sockets.TcpListener listener = null;

        public ExtensionListener(PostBoxManager postBoxManager)
        {
            this.postBoxManager = postBoxManager;
        }

        /// <summary>
        /// Picks the bind address. With no allow list, an empty one, or any range not equal to an
        /// entry of IPRange.Loopbacks, it binds to IPAddress.Any. Only when every allowed range
        /// matches a loopback range does it bind to IPAddress.Loopback, so remote hosts cannot
        /// connect at all.
        /// </summary>
        private static IPAddress GetListenOn(MessageServiceSettings.ExtensionListenerInfo info)
        {
            IPAddress listenAddress = IPAddress.Any; // Defaults to a listen for all incoming

            if ((info != null) && (info.AllowIPs != null) && (info.AllowIPs.Length > 0))
            {
                // If all those IPs are loopback addresses, then just listen on those...

                bool allIPsAreLoopback = true;
                foreach (IPRange range in info.AllowIPs)
                {
                    bool foundIt = false;
                    foreach (IPRange found in IPRange.Loopbacks)
                        if (found.Equals(range))
                        {
                            foundIt = true;
                            break;
                        }
                    if (!foundIt)
                    {
                        allIPsAreLoopback = false;
                        break;
                    }
                }

                if (allIPsAreLoopback)
                    listenAddress = IPAddress.Loopback;
            }

            return listenAddress;
        }


        /// <summary>
        /// Applies new settings; it may be called repeatedly, and passing null or a disabled entry
        /// stops the listener.
        /// </summary>
        public void Setup(MessageServiceSettings.ExtensionListenerInfo newInfo)
        {
            using (LogHolder log = new LogHolder(GetType()))
            {
                try
                {
                    // Check if something has indeed changed in the settings

                    bool hasChanged = false;
                    bool restartListener = false;

                    // The same reference means nothing changed; otherwise null on either side
                    // forces a restart, and the fields are compared one by one until one differs.
                    if (info != newInfo)
                    {
                        if ((info == null) || (newInfo == null))
                        {
                            hasChanged = true;
                            restartListener = true;
                        }
                        else
                        {
                            if (info.Enabled != newInfo.Enabled)
                            {
                                hasChanged = true;
                                restartListener = true;
                            }
                            else
                            {
                                if (info.PortNumber != newInfo.PortNumber)
                                {
                                    hasChanged = true;
                                    restartListener = true;
                                }
                                else
                                {
                                    // An allow-list difference only marks a change: info is
                                    // replaced so later connections are checked against the new
                                    // ranges, while the bound socket stays. Null versus empty
                                    // counts as a difference here.
                                    if ((info.AllowIPs == null) || (newInfo.AllowIPs == null))
                                    {
                                        if (info.AllowIPs != newInfo.AllowIPs)
                                            hasChanged = true;
                                    }
                                    else if (info.AllowIPs.Length != newInfo.AllowIPs.Length)
                                        hasChanged = true;
                                    else
                                        for (int i = 0; i < info.AllowIPs.Length; i++)
                                            if (!object.Equals(info.AllowIPs[i], newInfo.AllowIPs[i]))
                                                hasChanged = true;

                                    // The listen address still matters, because an allow list that
                                    // becomes loopback-only, or stops being so, moves the socket
                                    // between IPAddress.Loopback and IPAddress.Any.
                                    if (!object.Equals(GetListenOn(info), GetListenOn(newInfo)))
                                    {
                                        hasChanged = true;
                                        restartListener = true;
                                    }
                                }
                            }
                        }
                    }

                    if (hasChanged)
                    {
                        info = newInfo;

                        if (restartListener)
                        {
                            // Stop the old listener

                            System.Net.Sockets.TcpListener oldListener = listener;
                            listener = null;
                            if (oldListener != null)
                                oldListener.Stop();

                            // (Re)start listener
                            if ((newInfo != null) && newInfo.Enabled)
                            {
                                IPAddress listenOn = GetListenOn(newInfo);

                                System.Net.Sockets.TcpListener newListener = new System.Net.Sockets.TcpListener(listenOn, newInfo.PortNumber);
                                newListener.Start();
                                // Set only after Start succeeds, so a failed start leaves no
                                // listener recorded, and set before the first accept, so that
                                // callback treats this listener as current.
                                listener = newListener;
                                StartNewAccept(newListener);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    info = null; // so that a later Setup with the same settings tries again
                    log.LogE("Unable to start Extension listener (tcp port {0}): {1}", newInfo == null ? "none" : newInfo.PortNumber.ToString(), ex);
                }
            }
        }

        #region Handling accepting of new tcp connections

        /// <summary>
        /// Holds the delegate whose BeginInvoke started the accept, which EndInvoke needs, and the
        /// listener that accept belongs to.
        /// </summary>
        private class AcceptState
        {
            public AcceptSocketDelegate AcceptDelegate;
            public System.Net.Sockets.TcpListener Listener;
        }

        private delegate Socket AcceptSocketDelegate();

        private void StartNewAccept(System.Net.Sockets.TcpListener listener)
        {
            AcceptState state = new AcceptState();
            state.AcceptDelegate = listener.AcceptSocket;
            state.Listener = listener;
            // AcceptSocket blocks, so it runs through the delegate's asynchronous invoke, and
            // EndAcceptSocket is called once that call completes with a socket or an exception.
            state.AcceptDelegate.BeginInvoke(EndAcceptSocket, state);
        }

        private void EndAcceptSocket(IAsyncResult aResult)
        {
            using (LogHolder log = new LogHolder(GetType()))
            {
                // Records whether this callback already queued the next accept, so the fallback at
                // the end does not queue a second one.
                bool restartedAfterCall = false;

                AcceptState state = (AcceptState)aResult.AsyncState;
                try
                {
                    Socket socket = state.AcceptDelegate.EndInvoke(aResult);
                    if (socket != null)
                    {
                        try
                        {
                            IPEndPoint remoteEnd = null;

                            try
                            {
                                // The next accept is queued before the peer is checked, so a slow
                                // or rejected connection does not hold up other clients; a
                                // listener that Setup has replaced is not re-armed.
                                if (listener == state.Listener)
                                {
                                    StartNewAccept(state.Listener);
                                    restartedAfterCall = true;
                                }

                                remoteEnd = socket.RemoteEndPoint as IPEndPoint;
                                if (remoteEnd != null)
                                {
                                    MessageServiceSettings.ExtensionListenerInfo loc_info = info;
                                    // With no allow list every peer is accepted; otherwise the
                                    // peer's address must fall in one of the ranges, or the
                                    // exception below goes to the refusal log and the finally
                                    // block closes the socket.
                                    if ((loc_info != null) && (loc_info.AllowIPs != null) && (loc_info.AllowIPs.Length > 0))
                                    {
                                        bool foundIP = false;
                                        foreach (IPRange allowedRange in loc_info.AllowIPs)
                                            if (allowedRange.Contains(remoteEnd.Address))
                                            {
                                                foundIP = true;
                                                break;
                                            }

                                        if (!foundIP)
                                            throw new ApplicationException("Peer is not listed in the allowed ip ranges");
                                    }

                                    // The stream is created as owner of the socket, so closing the
                                    // connection's stream also closes the socket.
                                    NetworkStream networkStream = new NetworkStream(socket, true);

                                    // Create a new connection
                                    EPOApp.LogI("Creating new connection for {0}", remoteEnd.Address.ToString());
                                    EPOConnection connection = new EPOConnection(networkStream);
                                    connection.OnReceivedRequest += new ReceivedRequestHandler(connection_OnReceivedRequest);
                                    connection.Start();
                                    socket = null; // So finally does not close it
                                }
                            }
                            catch (Exception ex)
                            {
                                string remoteEndString = "<unknown>";
                                if (remoteEnd != null)
                                    remoteEndString = remoteEnd.ToString();
                                log.LogE("Refused incomming connection from {0}: {1}", remoteEndString, ex);
                            }
                        }
                        finally
                        {
                            if (socket != null)
                                socket.Close();
                        }
                    }
                }
                catch
                {
                    // Ignored, can happen when process is shutting down...
                }

                // Re-arms when this callback did not, for example after EndInvoke threw while the
                // listener is still current; a replaced listener fails the identity check, and its
                // chain ends here.
                if ((!restartedAfterCall) && (listener == state.Listener))
                    StartNewAccept(state.Listener);
            }
        }

        #endregion

        /// <summary>
        /// Dispatches a request to the first plugin from EPOApp.FindPlugins that says it handles
        /// it, in the order the plugins are returned; if none does, the client gets an
        /// unknown-command error.
        /// </summary>
        void connection_OnReceivedRequest(EPOConnection connection, IExtensionCommandInfo requestInfo)
        {
            using (new LogHolder(GetType()))
            {
                try
                {
                    int cmdNumber = requestInfo.CommandNumber;

                    foreach (IExtensionCommandHandler ch in EPOApp.FindPlugins(typeof(IExtensionCommandHandler)))
                    {
                        if (ch.HandlesCommand(requestInfo))
                        {
                            EPOApp.LogI("Found a handler..Start handling.");
                            ch.StartHandling(requestInfo);
                            return;
                        }
                    }

                    requestInfo.SendError(string.Format("Unknown command number {0}", cmdNumber));
                }
                catch (Exception ex)
                {
                    // Any failure is reported back to the client, and if even that send fails, the
                    // error is dropped so this event handler does not throw.
                    try
                    {
                        requestInfo.SendError(ex);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
