/*
 * Serves one connected peer over a binary request/response stream. A nested stream subclass
 * decodes each incoming package by its type byte and acts on the shared post-box manager: it
 * stores, extracts, lists and flushes messages, reports info and debug output, and registers
 * watches and extension commands. Run drives a loop on the calling thread that waits on the
 * terminate event, an internal signal event and the wait handles of armed post-box watchers, and
 * sends a notification request back to the peer whenever a watched box gains messages or a
 * settings-manager or availability watch fires. Requests push back a 300-second idle limit, and
 * extension commands are forwarded to the peer only while that loop is live. On exit, Run marks
 * the client terminated, invalidates availability, disposes the watching client and fails every
 * extension request still waiting for an answer.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using EPO.Framework;
using EPO.Framework.Console;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Connectors;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Objects;

namespace RalviVio
{

    /// <summary>
    /// One instance serves a single connection. The stream's receive callbacks and Run's loop
    /// thread share its fields, such as the watcher list, the availability arrays, the extension
    /// registrations and the flags. The terminated flag is never reset once set, so an instance is
    /// set up for a single Run.
    /// </summary>
    public class BinaryBasedClient : IDebugInfoWriter, EPO.Framework.Extensions.IExtensionCommandHandler
    {

        /// <summary>
        /// Placed at index 0 of Run's wait array. When it fires, Run marks the client terminated,
        /// invalidates availability, sends request 0xFE and leaves its loop.
        /// </summary>
        private readonly WaitHandle terminateEvent;
        private readonly PostBoxManager postBoxManager;
        /// <summary>
        /// May be null, in which case OutputDebugInfo reports the connection as not encrypted. It
        /// is passed on unchanged to the stream.
        /// </summary>
        private readonly SymmetricAlgorithm encryption;



        /// <summary>
        /// Device name the peer announced with request 0x80. It is only read by OutputDebugInfo,
        /// which skips it when it is null or empty.
        /// </summary>
        private string informedOfName = null;


        /// <summary>
        /// Set by the handling of each recognised request type and cleared by Run, which then moves
        /// the idle deadline 300 seconds forward. It is written on the receive side and read by the
        /// loop without a lock.
        /// </summary>
        private bool hadRequest = false;


        /// <summary>
        /// Gives us the protocol versions supported without encryption.
        /// </summary>
        public static byte[] SupportedNonEncryptedProtocolVersions { get { return new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }; } }

        /// <summary>
        /// Gives us the protocol versions supported with encryption.
        /// </summary>
        public static byte[] SupportedEncryptedProtocolVersions { get { return new byte[] { 8, 7, 6, 5, 4 }; } }


        public BinaryBasedClient(WaitHandle terminateEvent, SymmetricAlgorithm encryption, PostBoxManager postBoxManager)
        {
            this.encryption = encryption;
            this.terminateEvent = terminateEvent;
            this.postBoxManager = postBoxManager;
        }

        #region Postbox Watcher

        /// <summary>
        /// Holds PostBoxWatcher objects, at most one per post-box name because BeginWatchPostbox
        /// checks for an existing one before adding. Access is guarded by locking the list itself,
        /// and Run and OutputDebugInfo filter or clone it under that lock before using the entries.
        /// </summary>
        ArrayList watchers = new ArrayList();

        /// <summary>
        /// Binds the base package stream to the owning client. Each incoming request package is
        /// dispatched in ReceivedRequest, and closing the stream tells the client, so Run's loop
        /// ends on its next check.
        /// </summary>
        private sealed class ServerStream : BinaryPackageStream
        {

            /// <summary>
            /// Shared zero-length reply for requests that only need an acknowledgement. This is
            /// distinct from the null returned for type codes that are not handled.
            /// </summary>
            static readonly byte[] emptyByteArr = new byte[0];
            /// <summary>
            /// Static, so it serialises error-file writes across all connections, not just within
            /// one stream.
            /// </summary>
            static readonly object saveMessageLock = new object();



            BinaryBasedClient bbc;
            readonly byte negotiatedVersion;
            IPEndPoint remoteEndPoint;
            IPEndPoint localEndPoint;

            public ServerStream(BinaryBasedClient bbc, Stream stream, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, SymmetricAlgorithm encryption, byte negotiatedVersion)
                : base(stream, encryption, negotiatedVersion)
            {
                this.bbc = bbc;
                this.negotiatedVersion = negotiatedVersion;
                this.remoteEndPoint = remoteEndPoint;
                this.localEndPoint = localEndPoint;
            }

            /// <summary>
            /// Writes a payload that failed to parse to a file whose name is expanded by EPOApp,
            /// replacing any earlier content. Any I/O error is swallowed, so the caller's original
            /// parse exception is still the one that propagates.
            /// </summary>
            static void SaveMessage(string fileName, string msg)
            {
                try
                {
                    lock (saveMessageLock)
                    {
                        using (StreamWriter sw = new StreamWriter(EPOApp.ExpandFileName(fileName), false, System.Text.Encoding.UTF8))
                        {
                            sw.Write(msg);
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Runs the base close handling first, then sets the client's closed flag and wakes Run
            /// so its loop condition is re-evaluated.
            /// </summary>
            protected override void Closed(Exception exception)
            {
                base.Closed(exception);
                bbc.SignalClosed(exception);
            }

            /// <summary>
            /// Reads the payload fields in the order the peer wrote them and returns the reply
            /// payload: an empty array for plain acknowledgements, data for queries, and null when
            /// the type byte is not a handled code. Several codes carry an extra tick count only
            /// when negotiatedVersion is not 1, so the field layout depends on the negotiated
            /// version.
            /// </summary>
            protected override byte[] ReceivedRequest(BinaryPackage package)
            {
                BinaryPackageReader reader = new BinaryPackageReader(package.Data);

                switch (package.Type)
                {

                    #region Redirect

                    case 0x01:
                        {
                            // Receiver time is taken here so it can be compared with the sender's
                            // clock. With version 1 no sender time is sent, so senderTime equals
                            // now and AdjustTime is skipped.
                            DateTime now = DateTime.UtcNow;
                            DateTime senderTime;
                            if (negotiatedVersion != 0x01)
                                senderTime = new DateTime(reader.GetLong()); // Versions after 1: Local send time of the sender.
                            else
                                senderTime = now;
                            // The rest of the payload is the message text, parsed into a Message
                            // below.
                            string message = reader.GetString();
                            EPO.Framework.Messaging.Message msg;
                            // If the text cannot be parsed into a Message, it is saved to
                            // SendError.xml and the exception is rethrown, so nothing is stored in
                            // any post box.
                            try
                            {
                                msg = new EPO.Framework.Messaging.Message(message);
                                // Both clocks go to AdjustTime. For example, if the sender's clock
                                // read 10:00:05 when ours reads 10:00:00, those two values are
                                // passed; when they are identical the call is skipped.
                                if (now != senderTime)
                                    msg.AdjustTime(senderTime, now);
                            }
                            catch
                            {
                                SaveMessage("SendError.xml", message);
                                throw;
                            }
                            // Uses the same check-then-store order as Store (0x02). Redirect
                            // always targets the manager's in post box, while Store names its
                            // target box.
                            bbc.postBoxManager.CheckSpaceBeforeStore();
                            PostBox box = bbc.postBoxManager.InPostBox;
                            box.Store(msg);
                            bbc.hadRequest = true;
                        }
                        return emptyByteArr;

                    #endregion

                    #region Store

                    // Same layout as Redirect, but preceded by the target post-box name. Parse
                    // failures are saved to StoreError.xml instead.
                    case 0x02:
                        {
                            string postBoxName = reader.GetString();
                            DateTime now = DateTime.UtcNow;
                            DateTime senderTime;
                            if (negotiatedVersion != 0x01)
                                senderTime = new DateTime(reader.GetLong()); // Versions after 1: Local send time of the sender.
                            else
                                senderTime = now;
                            string message = reader.GetString();
                            EPO.Framework.Messaging.Message msg;
                            try
                            {
                                msg = new EPO.Framework.Messaging.Message(message);
                                if (now != senderTime)
                                    msg.AdjustTime(senderTime, now);
                            }
                            catch
                            {
                                SaveMessage("StoreError.xml", message);
                                throw;
                            }
                            bbc.postBoxManager.CheckSpaceBeforeStore();
                            PostBox box = bbc.postBoxManager.Get(postBoxName);
                            box.Store(msg);
                            bbc.hadRequest = true;
                        }
                        return emptyByteArr;

                    #endregion

                    #region Extract

                    // Removes one message from the named box. An empty box answers with an empty
                    // payload and re-arms any watcher on that box, so the next arrival is
                    // notified. Otherwise the reply is the current UTC tick count (omitted for
                    // version 1) followed by the message text.
                    case 0x03:
                        {
                            string postBoxName = reader.GetString();
                            PostBox box = bbc.postBoxManager.Get(postBoxName);
                            EPO.Framework.Messaging.Message msg = box.Extract();
                            if (msg == null)
                            {
                                bbc.hadRequest = true;
                                bbc.ResetWatcher(box);
                                return emptyByteArr;
                            }
                            else
                            {
                                BinaryPackageWriter writer = new BinaryPackageWriter();
                                string asString = msg.MessageAsString;
                                if (negotiatedVersion != 0x01)
                                    writer.AddLong(DateTime.UtcNow.Ticks);
                                writer.AddString(asString);
                                bbc.hadRequest = true;
                                return writer.GetData();
                            }
                        }

                    #endregion

                    #region List

                    case 0x04:
                        {
                            // Copied first so the count written ahead of the entries matches the
                            // number of entries that follow it.
                            ArrayList postBoxes = new ArrayList(bbc.postBoxManager.GetAllPostBoxes());
                            BinaryPackageWriter writer = new BinaryPackageWriter();
                            writer.AddInt(postBoxes.Count);
                            foreach (PostBox box in postBoxes)
                            {
                                writer.AddString(box.Name);
                                // Count is read once, so the value written to the peer and the
                                // empty test below agree even if the box changes meanwhile.
                                // Reporting an empty box re-arms its watcher, just as an empty
                                // Extract does.
                                int count = box.Count;
                                writer.AddInt(count);
                                if (count == 0)
                                    bbc.ResetWatcher(box);
                            }
                            bbc.hadRequest = true;
                            return writer.GetData();
                        }

                    #endregion

                    #region SignalConnecting

                    // Passes the peer's device name and connection type name to the network
                    // manager's resolve registration. The reply carries no data.
                    case 0x05:
                        {
                            string fromOtherDevice = reader.GetString();
                            string connectionTypeName = reader.GetString();
                            bbc.postBoxManager.NetworkManager.RegisterResolve(fromOtherDevice, connectionTypeName);
                            bbc.hadRequest = true;
                        }
                        return emptyByteArr;


                    #endregion

                    #region Info

                    // Sets QuerySource and QueryDestination to "tcp:" plus address and port for
                    // each endpoint that is known; for example, a remote port of 4000 gives
                    // "tcp:<address>:4000". The info is returned as XML, preceded by a UTC tick
                    // count for versions other than 1.
                    case 0x06:
                        {
                            ServerInfo serverInfo = bbc.postBoxManager.GetInfo();
                            BinaryPackageWriter writer = new BinaryPackageWriter();
                            if (remoteEndPoint != null)
                                serverInfo.QuerySource = string.Format(CultureInfo.InvariantCulture, "tcp:{0}:{1}", remoteEndPoint.Address, remoteEndPoint.Port);
                            if (localEndPoint != null)
                                serverInfo.QueryDestination = string.Format(CultureInfo.InvariantCulture, "tcp:{0}:{1}", localEndPoint.Address, localEndPoint.Port);
                            string asXmlString = XmlExporter.ExportToXmlString("ServerInfo", serverInfo);
                            if (negotiatedVersion != 0x01)
                                writer.AddLong(DateTime.UtcNow.Ticks);
                            writer.AddString(asXmlString);
                            bbc.hadRequest = true;
                            return writer.GetData();
                        }

                    #endregion

                    #region Debug

                    // The level defaults to 0 when the payload is empty. Standard output is
                    // redirected to an HTML collector while the manager writes its debug output.
                    // The previous redirector is restored in finally even if writing throws, and
                    // the collected text becomes the reply.
                    case 0x07:
                        {
                            int level = 0;
                            if (!reader.IsEmpty)
                                level = reader.GetInt();
                            bbc.hadRequest = true;
                            OutputRedirector previousRedirector = OutputWriter.RedirectStdOutTo;
                            OutputToHtmlRedirector htmlRedirector = new OutputToHtmlRedirector(false, null);
                            try
                            {
                                OutputWriter.RedirectStdOutTo = htmlRedirector;
                                bbc.postBoxManager.WriteDebugOutput(level);
                            }
                            finally
                            {
                                OutputWriter.RedirectStdOutTo = previousRedirector;
                            }
                            BinaryPackageWriter writer = new BinaryPackageWriter();
                            writer.AddString(htmlRedirector.ToString());
                            bbc.hadRequest = true;
                            return writer.GetData();
                        }

                    #endregion

                    #region StartWatch

                    // Adds a watcher for the named box; this is a no-op if one already exists. Run
                    // is then woken so the box's wait handle can join the next wait.
                    case 0x08:
                        {
                            bbc.hadRequest = true;
                            string postBoxName = reader.GetString();
                            bbc.BeginWatchPostbox(postBoxName);
                        }
                        return emptyByteArr;

                    #endregion

                    #region EndWatch

                    // Removes the watcher without waking Run. The change takes effect when Run
                    // next rebuilds its active watcher list.
                    case 0x09:
                        {
                            bbc.hadRequest = true;
                            string postBoxName = reader.GetString();
                            bbc.EndWatchPostbox(postBoxName);
                        }
                        return emptyByteArr;

                    #endregion

                    #region RegisterExternalCommands

                    // Records a command number and mask pair. HandlesCommand later matches
                    // incoming extension commands against these pairs.
                    case 0x0F: // Version 8: Register external commands
                        {
                            bbc.hadRequest = true;
                            int commandNr = reader.GetInt();
                            int commandMask = reader.GetInt();
                            bbc.RegisterExternalCommands(commandNr, commandMask);
                            return emptyByteArr;
                        }

                    #endregion

                    #region ResponseExternalCommand

                    // Answer to a forwarded extension command, delivered as its own request. The
                    // id string comes first; the remaining reader.Left bytes from reader.Offset
                    // are parsed as an extension packet and handed to whatever is still waiting
                    // under that id.
                    case 0x10: // Version 8: Response to external command
                        {
                            bbc.hadRequest = true;
                            string id = reader.GetString();
                            EPO.Framework.Extensions.Communications.Packet.ReadState readState = new EPO.Framework.Extensions.Communications.Packet.ReadState();
                            int offset = reader.Offset;
                            int length = reader.Left;
                            EPO.Framework.Extensions.Communications.Packet answer = readState.Process(package.Data, ref offset, ref length);
                            bbc.GotExtensionAnswer(id, answer);
                            return emptyByteArr;
                        }

                    #endregion

                    #region HadRequest

                    // Carries no data; its only effect is to refresh Run's idle deadline.
                    case 0x0B:
                        bbc.hadRequest = true;
                        return emptyByteArr;

                    #endregion

                    #region WatchAvailability

                    // The payload is a sequence of entries, each a type byte followed by a route
                    // GUID. Types 2 and 3 also carry publish-time ticks, while types 0 and 1 are
                    // given DateTime.MinValue.
                    case 0x0E:
                        {
                            bbc.hadRequest = true;
                            ArrayList availableRoutes = new ArrayList();
                            ArrayList unavailableRoutes = new ArrayList();

                            while (!reader.IsEmpty)
                            {
                                byte type = reader.GetByte();

                                switch (type)
                                {
                                    case 0x00: // Unavailable, old server
                                        {
                                            Guid routeId = reader.GetGuid();
                                            unavailableRoutes.Add(new ServerRouteInfo(routeId, DateTime.MinValue));
                                        }
                                        break;

                                    case 0x01: // Available, old server
                                        {
                                            Guid routeId = reader.GetGuid();
                                            availableRoutes.Add(new ServerRouteInfo(routeId, DateTime.MinValue));
                                        }
                                        break;

                                    case 0x02: // Unavailable
                                        {
                                            Guid routeId = reader.GetGuid();
                                            DateTime publishedAtUtc = new DateTime(reader.GetLong());
                                            unavailableRoutes.Add(new ServerRouteInfo(routeId, publishedAtUtc));
                                        }
                                        break;

                                    case 0x03: // Available
                                        {
                                            Guid routeId = reader.GetGuid();
                                            DateTime publishedAtUtc = new DateTime(reader.GetLong());
                                            availableRoutes.Add(new ServerRouteInfo(routeId, publishedAtUtc));
                                        }
                                        break;
                                }
                            }

                            // The result is always marked valid, even for an empty payload, so an
                            // empty list is stored as a real report with no routes rather than as
                            // missing information.
                            bbc.ProcessNewAvailabilityInfo(true, (ServerRouteInfo[])availableRoutes.ToArray(typeof(ServerRouteInfo)), (ServerRouteInfo[])unavailableRoutes.ToArray(typeof(ServerRouteInfo)));
                        }
                        return emptyByteArr;

                    #endregion

                    #region Flush from version 8

                    // Flushes the named box through PostBox.Flush and replies with no data.
                    case 0x11: // Flush a PostBox
                        {
                            string postBoxName = reader.GetString();

                            PostBox box = bbc.postBoxManager.Get(postBoxName);
                            box.Flush();
                            bbc.hadRequest = true;

                            return emptyByteArr;
                        }
                    #endregion

                    #region Requests (Version 6-8)

                    // Stores the peer's announced name for debug output and reports the connection
                    // from that device to both the resolve connector manager and the network
                    // manager.
                    case 0x80: // Greating by name
                        {
                            bbc.hadRequest = true;
                            string infoFromOtherSide = reader.GetString();
                            bbc.informedOfName = infoFromOtherSide;
                            bbc.postBoxManager.ResolveConnectorManager.ConnectedToOtherDevice(infoFromOtherSide);
                            bbc.postBoxManager.NetworkManager.IncommingConnectionFrom(infoFromOtherSide);

                            return emptyByteArr;
                        }

                    // Reads a ServerNotificationType and starts the matching watch. The reply is 1
                    // when the type is one of the two handled kinds and 0 otherwise. A repeated
                    // request still replies 1, even though the Start method then returns early
                    // without starting anything new.
                    case 0x81: // Wait connection manager key
                        {
                            bbc.hadRequest = true;
                            BinaryPackageWriter writer = new BinaryPackageWriter();
                            bool started = false;

                            switch ((ServerNotificationType)reader.GetInt())
                            {
                                case ServerNotificationType.SettingsManagerKey:
                                    bbc.StartWatchingSettingsManager();
                                    started = true;
                                    break;

                                case ServerNotificationType.NetworkAvailability:
                                    bbc.StartWatchingNetworkAvailability();
                                    started = true;
                                    break;
                            }

                            if (started)
                                writer.AddByte(0x01);
                            else
                                writer.AddByte(0x00);

                            return writer.GetData();
                        }

                        #endregion
                }

                // Unhandled type codes end up here, and hadRequest is not set for them.
                return null;

            }
        }

        /// <summary>
        /// The lookup and the add happen under one lock, so two concurrent StartWatch requests for
        /// the same name cannot both add a watcher. The watcher constructor fetches the box from
        /// the manager while this lock is held.
        /// </summary>
        private void BeginWatchPostbox(string name)
        {
            lock (watchers)
            {
                if (FindWatcher(name) != null)
                    return;
                watchers.Add(new PostBoxWatcher(name, postBoxManager));
            }
            Signal();
        }

        /// <summary>
        /// Looks the watcher up by PostBox object rather than by name. It is re-armed outside the
        /// list lock, and Run is woken so it can rebuild its wait set with this box included.
        /// </summary>
        private void ResetWatcher(PostBox postBox)
        {
            PostBoxWatcher watcher;
            lock (watchers)
            {
                watcher = FindWatcher(postBox);
            }
            if (watcher != null)
            {
                watcher.Reset();
                Signal();
            }
        }

        /// <summary>
        /// No Signal here. Run drops the watcher when it next rebuilds its active list.
        /// </summary>
        private void EndWatchPostbox(string name)
        {
            lock (watchers)
            {
                PostBoxWatcher watcher = FindWatcher(name);
                if (watcher != null)
                    watchers.Remove(watcher);
            }
        }

        /// <summary>
        /// Both callers hold the watchers lock. The query is lowercased with the invariant culture
        /// and compared with each watcher's LowerPostBoxName through PostBoxName.AreNamesEqual. It
        /// returns the first match, or null.
        /// </summary>
        private PostBoxWatcher FindWatcher(string name)
        {
            string lowerName = name.ToLower(CultureInfo.InvariantCulture);
            foreach (PostBoxWatcher watcher in watchers)
                if (PostBoxName.AreNamesEqual(watcher.LowerPostBoxName, lowerName))
                    return watcher;
            return null;
        }

        /// <summary>
        /// Matches with object.Equals against each watcher's PostBox. Its caller holds the watchers
        /// lock.
        /// </summary>
        private PostBoxWatcher FindWatcher(PostBox postBox)
        {
            foreach (PostBoxWatcher watcher in watchers)
                if (object.Equals(watcher.PostBox, postBox))
                    return watcher;
            return null;
        }

        /// <summary>
        /// Tracks whether a watched box should cause a notification; enableSignal is the armed
        /// state. An armed box with messages signals once and is disarmed. It stays disarmed until
        /// the box is seen empty or Reset is called. For example: empty box, armed; three messages
        /// arrive, ShouldSignal returns true once; later passes skip it until reads drain it.
        /// </summary>
        private sealed class PostBoxWatcher
        {
            public string LowerPostBoxName { get { return lowerPostBoxName; } }
            public string PostBoxName { get { return postboxName; } }

            /// <summary>
            /// Lazy fetch with a double null check under the watcher's own lock. The constructor
            /// already sets the field, so the fetch only runs if it is still null.
            /// </summary>
            public PostBox PostBox
            {
                get
                {
                    if (postBox == null)
                    {
                        lock (this)
                        {
                            if (postBox == null)
                                postBox = postBoxManager.Get(postboxName);
                        }
                    }
                    return postBox;
                }
            }

            /// <summary>
            /// Fetches the box immediately and takes its lowercase name for matching. The watcher
            /// starts armed only if the box is empty, so a box that already holds messages does not
            /// signal until it has been drained or reset.
            /// </summary>
            public PostBoxWatcher(string postboxName, PostBoxManager postBoxManager)
            {
                this.postboxName = postboxName;
                this.postBoxManager = postBoxManager;
                postBox = postBoxManager.Get(postboxName);
                lowerPostBoxName = postBox.LowerName;
                enableSignal = postBox.Count == 0;
            }

            private string lowerPostBoxName;
            private string postboxName;
            PostBoxManager postBoxManager;
            private PostBox postBox = null;
            private bool enableSignal = false;

            /// <summary>
            /// Arms the watcher without checking the box. It is called when a peer's Extract or
            /// List has found the box empty.
            /// </summary>
            public void Reset()
            {
                lock (this)
                {
                    enableSignal = true;
                }
            }

            /// <summary>
            /// Re-arms when it sees an empty box, then reports the armed state. Run only waits on
            /// boxes for which this is true, so disarmed boxes with unread messages are not waited
            /// on. Reading it has that arming side effect wherever it is used.
            /// </summary>
            public bool ShouldActivelyWatch
            {
                get
                {
                    lock (this)
                    {
                        if (!enableSignal && postBox.Count == 0)
                            enableSignal = true;
                        return enableSignal;
                    }
                }
            }

            /// <summary>
            /// True only for an armed, non-empty box. The watcher is disarmed in the same locked
            /// step, so one batch of arrivals yields a single notification.
            /// </summary>
            public bool ShouldSignal
            {
                get
                {
                    lock (this)
                    {
                        if (enableSignal)
                        {
                            if (postBox.Count != 0)
                            {
                                enableSignal = false;
                                return true;
                            }
                        }
                        return false;
                    }
                }
            }
        }
        #endregion

        #region Writing/Closing/Signal

        /// <summary>
        /// Set from the stream's Closed callback and checked by Run's loop condition on each pass.
        /// </summary>
        private bool closed = false;

        /// <summary>
        /// Created at the start of Run, then cleared and closed at its end. Outside a session it is
        /// null, and Signal then does nothing.
        /// </summary>
        private ManualResetEvent signalEvent = null;

        /// <summary>
        /// Marks the connection closed before waking the loop, so the woken loop sees the flag when
        /// it re-checks its condition.
        /// </summary>
        private void SignalClosed(Exception ex)
        {
            closed = true;
            Signal();
        }

        /// <summary>
        /// The field is read once into a local, so a concurrent clear in Run's cleanup cannot
        /// produce null between the check and Set. Exceptions from setting an already closed event
        /// are swallowed.
        /// </summary>
        private void Signal()
        {
            try
            {
                ManualResetEvent ev = signalEvent;
                if (ev != null)
                    ev.Set();
            }
            catch
            {
            }
        }

        #endregion

        #region Availability

        /// <summary>
        /// Guards the three availability fields below. Those fields hold the last report from
        /// request 0x0E as private sorted copies; the valid flag is false before the first report
        /// and again after termination or idle timeout.
        /// </summary>
        private readonly object availabilityLock = new object();
        private bool availabilityInfoValid = false;
        private ServerRouteInfo[] availableRoutes = null;
        private ServerRouteInfo[] unavailableRoutes = null;

        /// <summary>
        /// Copies the array references under the lock and calls the builder outside it. The arrays
        /// are replaced rather than modified, so the copied references stay consistent. Nothing is
        /// contributed once terminated or while no valid report exists.
        /// </summary>
        public void BuildAvailability(NetworkAvailabilityBuilder builder)
        {
            ServerRouteInfo[] availableRoutes;
            ServerRouteInfo[] unavailableRoutes;

            lock (availabilityLock)
            {
                if (terminated || !availabilityInfoValid)
                    return;

                availableRoutes = this.availableRoutes;
                unavailableRoutes = this.unavailableRoutes;
            }

            builder.ProcessAvailable(availableRoutes, unavailableRoutes);
        }

        /// <summary>
        /// Incoming arrays are cloned and sorted so the stored arrays belong to this object and are
        /// compared in a fixed order. Only a change causes the resolve connector manager to be
        /// told, outside the lock, that availability might have changed. For example, the same two
        /// routes reported in another order sort the same way.
        /// </summary>
        private void ProcessNewAvailabilityInfo(bool availabilityInfoValid, ServerRouteInfo[] availableRoutes, ServerRouteInfo[] unavailableRoutes)
        {
            bool changed = false;
            lock(availabilityLock)
            {
                if (null != availableRoutes)
                {
                    availableRoutes = (ServerRouteInfo[])availableRoutes.Clone();
                    Array.Sort<ServerRouteInfo>(availableRoutes);
                }

                if (null != unavailableRoutes)
                {
                    unavailableRoutes = (ServerRouteInfo[])unavailableRoutes.Clone();
                    Array.Sort<ServerRouteInfo>(unavailableRoutes);
                }

                // A change means validity flipped, or validity stayed true and either list
                // differs. Calls with false and null arrays (timeout, termination, cleanup) clear
                // the state; a second such call finds validity unchanged and signals nothing.
                if (availabilityInfoValid != this.availabilityInfoValid)
                    changed = true;
                else if (availabilityInfoValid)
                {
                    if (!Helper.AreArraysEqual(availableRoutes, this.availableRoutes) || !Helper.AreArraysEqual(unavailableRoutes, this.unavailableRoutes))
                        changed = true;
                }

                this.availabilityInfoValid = availabilityInfoValid;
                this.availableRoutes = availableRoutes;
                this.unavailableRoutes = unavailableRoutes;
            }

            if (changed)
            {
                PostBoxManager pbm = this.postBoxManager;
                if (null != pbm)
                {
                    global::RalviVio.ConnectionHandlers.ResolveConnectorManager connectorManager = pbm.ResolveConnectorManager;
                    if (null != connectorManager)
                        connectorManager.SignalAvailabilityMightBeChanged();
                }
            }
        }
        #endregion
        #region Terminating

        /// <summary>
        /// Guards terminated, the shared watching client and the watch and notify flags below. For
        /// each watch kind, the watching flag means the watch has started, and the notify flag
        /// means a change has arrived that Run has not yet sent.
        /// </summary>
        private readonly object watchingLock = new object();
        private bool terminated = false;

        /// <summary>
        /// Created on the first watch request and shared by both kinds of watch. Run's cleanup
        /// takes it under the lock and disposes it.
        /// </summary>
        private IClient watchingClient = null;
        private bool watchingSettingsManager = false;
        private bool shouldNotifySettingsManager = false;
        private bool watchingNetworkAvailability = false;
        private bool shouldNotifyNetworkAvailability = false;

        /// <summary>
        /// Only the first request starts the watch. The flag is set under the lock, so a second
        /// request, or any request after termination, returns early. The client call is made
        /// outside the lock.
        /// </summary>
        private void StartWatchingSettingsManager()
        {
            IClient client;
            lock (watchingLock)
            {
                if (watchingSettingsManager || terminated)
                    return;

                watchingSettingsManager = true;

                if (null == watchingClient)
                    watchingClient = this.postBoxManager.CreateClient();

                client = watchingClient;
            }

            WatchingHelper watchingHelper = new WatchingHelper(this);

            client.BeginWatchSettingsManagers(watchingHelper);

            Signal();
        }

        /// <summary>
        /// Mirrors StartWatchingSettingsManager, using the network-availability flag and client
        /// call.
        /// </summary>
        private void StartWatchingNetworkAvailability()
        {
            IClient client;
            lock (watchingLock)
            {
                if (watchingNetworkAvailability || terminated)
                    return;

                watchingNetworkAvailability = true;

                if (null == watchingClient)
                    watchingClient = this.postBoxManager.CreateClient();

                client = watchingClient;
            }

            WatchingHelper watchingHelper = new WatchingHelper(this);

            client.BeginWatchNetworkAvailability(watchingHelper);

            Signal();
        }

        /// <summary>
        /// Callback target given to the watching client. It only raises the matching notify flag
        /// and wakes Run; the actual sending happens on Run's thread.
        /// </summary>
        private class WatchingHelper : IClientNetworkAvailabilityWatcher, IClientSettingsManagersWatcher
        {
            private readonly BinaryBasedClient bbc;

            public WatchingHelper(BinaryBasedClient bbc)
            {
                this.bbc = bbc;
            }

            /// <summary>
            /// The route arrays passed in are not used, because Run fetches fresh data from
            /// postBoxManager.GetInfo when it sends. Callbacks that arrive before the watch started
            /// or after termination are dropped.
            /// </summary>
            public void WeHaveNewAvailabilityInfo(ServerRouteInfo[] availableRoutes, ServerRouteInfo[] unavailableRoutes)
            {
                lock (bbc.watchingLock)
                {
                    if (!bbc.watchingNetworkAvailability || bbc.terminated)
                        return;
                    bbc.shouldNotifyNetworkAvailability = true;
                }

                bbc.Signal();
            }

            public void Shutdown(Exception reason)
            {
                // BinaryBasedClient is ServerQueryHandler not server hence it don't need to use this functionality.
            }

            /// <summary>
            /// The key passed in is likewise not used; Run sends ServerInfo.SettingsManagersKey
            /// instead.
            /// </summary>
            public void WeHaveNewSettingsManagers(string settingsManagersKey)
            {
                lock (bbc.watchingLock)
                {
                    if (!bbc.watchingSettingsManager || bbc.terminated)
                        return;
                    bbc.shouldNotifySettingsManager = true;
                }

                bbc.Signal();
            }
        }
        #endregion

        #region OutputDebugInfo

        /// <summary>
        /// Writes the connection's state to the console output: encryption, peer name, the watch
        /// flags (green when a notification is pending), extension registrations, each post-box
        /// watcher with its count, and for the Availability level the stored routes. The watcher
        /// list is cloned under its lock, so printing runs without holding it.
        /// </summary>
        public void OutputDebugInfo(int level)
        {

            ArrayList watchers;
            lock (this.watchers)
                watchers = (ArrayList)this.watchers.Clone();

            if (encryption == null)
                Output.WriteLine("  (not encrypted)");
            else
            {
                using (new UsingForeColor(ConsoleColor.Green))
                {
                    Output.WriteLine("  (encrypted)");
                }
            }
            if (informedOfName != null && informedOfName != String.Empty)
            {
                Output.Write("      Peer devicename: ");
                using (new UsingForeColor(ConsoleColor.Yellow))
                    Output.Write("{0}", informedOfName);
                Output.WriteLine();
            }

            // Ensures the "Watching:" header is printed once, before whichever item comes first.
            bool wroteWatching = false;

            if (watchingSettingsManager)
            {
                if (!wroteWatching)
                {
                    wroteWatching = true;
                    Output.Write("      Watching:");
                }
                using (new UsingForeColor(shouldNotifySettingsManager ? ConsoleColor.Green : ConsoleColor.White))
                {
                    Output.Write("  [SettingsManagerKey]");
                }
            }

            if (watchingNetworkAvailability)
            {
                if (!wroteWatching)
                {
                    wroteWatching = true;
                    Output.Write("      Watching:");
                }
                using (new UsingForeColor(shouldNotifyNetworkAvailability ? ConsoleColor.Green : ConsoleColor.White))
                {
                    Output.Write("  [NetworkAvailability]");
                }
            }

            // The null check is repeated under the lock. The two arrays are replaced as a pair
            // under that lock, so reading both inside it keeps their indexes aligned.
            if (null != registeredExtensionCommands)
            {
                lock (this.extensionCommandsLock)
                {
                    if (null != registeredExtensionCommands)
                    {
                        for (int i = 0; i < registeredExtensionCommands.Length; i++)
                        {
                            if (!wroteWatching)
                            {
                                wroteWatching = true;
                                Output.Write("      Watching:");
                            }
                            using (new UsingForeColor(ConsoleColor.White))
                            {
                                Output.Write(string.Format(CultureInfo.InvariantCulture, "  [Extensions {0:X8}/{1:X8}]", registeredExtensionCommands[i], registeredExtensionMasks[i]));
                            }
                        }
                    }
                }
            }

            // Ends the single line of flag and extension entries. Post-box watchers follow on
            // separate lines and print their own header only if nothing above printed one.
            if (wroteWatching)
                Output.WriteLine();

            foreach (PostBoxWatcher watcher in watchers)
            {
                if (!wroteWatching)
                {
                    wroteWatching = true;
                    Output.WriteLine("      Watching:");
                }

                int count = watcher.PostBox.Count;
                // Reading this can arm an empty box's watcher, just as it does in Run.
                bool shouldActivelyWatch = watcher.ShouldActivelyWatch;

                if (shouldActivelyWatch)
                {
                    using (new UsingForeColor(ConsoleColor.White))
                    {
                        Output.WriteLine("         {0} [{1}]", watcher.PostBox.Name, count);
                    }
                }
                else
                {
                    if (count == 0)
                        Output.WriteLine("         {0} [{1}] (currently not watching)", watcher.PostBox.Name, count);
                    else
                        Output.WriteLine("         {0} [{1}] (waiting for reads)", watcher.PostBox.Name, count);
                }
            }

            // Only the Availability level adds output here. TransferSpeed and any other level add
            // nothing.
            switch (level)
            {
                case DebugLevel.TransferSpeed:
                    break;

                case DebugLevel.Availability:
                    lock (availabilityLock)
                    {
                        Output.WriteLine("      Isvalid:              {0}", availabilityInfoValid);
                        Output.WriteLine("      Terminated:           {0}", terminated);

                        if (!terminated && availabilityInfoValid)
                        {
                            if (null != availableRoutes)
                            {
                                using (new UsingForeColor(ConsoleColor.Green))
                                {
                                    foreach (ServerRouteInfo serverRouteInfo in availableRoutes)
                                        Output.WriteLine("        {0} available", serverRouteInfo.ToString());
                                }
                            }
                            if (null != unavailableRoutes)
                            {
                                using (new UsingForeColor(ConsoleColor.Red))
                                {
                                    foreach (ServerRouteInfo serverRouteInfo in unavailableRoutes)
                                        Output.WriteLine("        {0} unavailable", serverRouteInfo.ToString());
                                }
                            }
                        }
                    }

                    break;
            }
        }

        #endregion

        #region Receive extensions

        /// <summary>
        /// The next two fields are parallel arrays: index i holds a command number and its mask.
        /// They are replaced, never changed in place, and only under this lock.
        /// </summary>
        private readonly object extensionCommandsLock = new object();
        private int[] registeredExtensionCommands = null;
        private int[] registeredExtensionMasks = null;

        /// <summary>
        /// An exact duplicate pair is ignored. Otherwise arrays one longer are built with the new
        /// pair at index 0 and the old pairs shifted up by one; for example, [A] plus B gives [B,
        /// A].
        /// </summary>
        void RegisterExternalCommands(int commandNr, int commandMask)
        {
            lock (extensionCommandsLock)
            {
                if (null == registeredExtensionCommands)
                {
                    registeredExtensionCommands = new int[] { commandNr };
                    registeredExtensionMasks = new int[] { commandMask };
                }
                else
                {
                    for (int i = 0; i < registeredExtensionCommands.Length; i++)
                    {
                        if (registeredExtensionCommands[i] == commandNr && registeredExtensionMasks[i] == commandMask)
                            return;
                    }
                    int[] commands = new int[registeredExtensionCommands.Length + 1];
                    int[] masks = new int[registeredExtensionMasks.Length + 1];
                    commands[0] = commandNr;
                    masks[0] = commandMask;
                    registeredExtensionCommands.CopyTo(commands, 1);
                    registeredExtensionMasks.CopyTo(masks, 1);
                    registeredExtensionCommands = commands;
                    registeredExtensionMasks = masks;
                }
            }
        }

        /// <summary>
        /// Source of request ids, converted to strings and incremented under extensionCommandsLock.
        /// outstandingRequests maps each id to the command info awaiting its answer.
        /// </summary>
        private int nextId = 0;
        private Hashtable outstandingRequests = new Hashtable();

        /// <summary>
        /// The pending entry is removed under the lock before replying. An id with no entry is
        /// ignored, and a null packet means parsing failed and becomes an error reply. Exceptions
        /// from replying are swallowed.
        /// </summary>
        void GotExtensionAnswer(string id, EPO.Framework.Extensions.Communications.Packet answer)
        {
            EPO.Framework.Extensions.IExtensionCommandInfo commandInfo;
            lock (this.extensionCommandsLock)
            {
                commandInfo = (EPO.Framework.Extensions.IExtensionCommandInfo)outstandingRequests[id];
                if (commandInfo != null)
                    outstandingRequests.Remove(id);
            }
            if (commandInfo != null)
            {
                try
                {
                    if (answer == null)
                        commandInfo.SendError("Unable to parse the response");
                    else
                        commandInfo.SendResponse(answer);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Set while Run's loop is live and cleared in its finally block. Non-null means extension
        /// commands can be forwarded to the peer.
        /// </summary>
        private ServerStream extensionsServerStream = null;

        /// <summary>
        /// Claims a command when the stream is live, not terminated, and some registered pair
        /// matches on the masked bits. For example, registered 0x00120000 with mask 0xFFFF0000
        /// matches command 0x00125678, since both sides mask to 0x00120000.
        /// </summary>
        public bool HandlesCommand(EPO.Framework.Extensions.IExtensionCommandInfo commandInfo)
        {
            int commandNr = commandInfo.CommandNumber;
            lock (this.extensionCommandsLock)
            {
                if (extensionsServerStream == null || terminated)
                    return false;
                if (registeredExtensionCommands == null)
                    return false;
                for (int i = 0; i < registeredExtensionCommands.Length; i++)
                {
                    int mask = registeredExtensionMasks[i];
                    if ((commandNr & mask) == (registeredExtensionCommands[i] & mask))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The command is registered under a fresh id before sending, so a later 0x10 answer can
        /// find it. Request 0x82 carries the id and the raw request bytes, and the call blocks for
        /// the peer's immediate reply. With no live stream, the command fails at once with
        /// "Connection is closed".
        /// </summary>
        public void StartHandling(EPO.Framework.Extensions.IExtensionCommandInfo commandInfo)
        {
            string id = null;
            ServerStream serverStream;
            lock (this.extensionCommandsLock)
            {
                serverStream = this.extensionsServerStream;
                if (serverStream != null)
                {
                    id = nextId.ToString();
                    ++nextId;
                    // Define that we are waiting for an answer 
                    outstandingRequests[id] = commandInfo;
                }
            }
            if (serverStream == null)
            {
                try
                {
                    commandInfo.SendError("Connection is closed");
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    BinaryPackageWriter writer = new BinaryPackageWriter();
                    writer.AddString(id);
                    writer.AddBytes(commandInfo.Request.GetAsByteArray());
                    using (BinaryPackageStream.WaitForAnswer wfa = serverStream.SendRequest(0x82, writer.GetData()))
                    {
                        BinaryPackage package = wfa.Wait();
                        if (package != null)
                        {
                            // We got an answer
                            BinaryPackageReader reader = new BinaryPackageReader(package.Data);
                            // A zero first byte, or no reply at all, leaves the id pending. It is
                            // then answered later through GotExtensionAnswer or failed by the
                            // sweep at the end of Run.
                            if (reader.GetByte() != 0x00)
                            {
                                // OK answer
                                EPO.Framework.Extensions.Communications.Packet.ReadState readState = new EPO.Framework.Extensions.Communications.Packet.ReadState();
                                int readPos = reader.Offset;
                                int readLength = reader.Left;
                                EPO.Framework.Extensions.Communications.Packet answer = readState.Process(package.Data, ref readPos, ref readLength);
                                if (answer == null)
                                    commandInfo.SendError("Unable to parse the response");
                                else
                                    commandInfo.SendResponse(answer);

                                lock (extensionCommandsLock)
                                    outstandingRequests.Remove(id);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any send, wait or parse failure, the pending entry is dropped before the
                    // error is reported, so a late 0x10 answer for this id is ignored.
                    lock (extensionCommandsLock)
                        outstandingRequests.Remove(id);
                    try
                    {
                        commandInfo.SendError(ex);
                        EPOApp.LogE("Error abc: {0}. Stack: {1}", ex.Message, ex.StackTrace);
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Blocks the calling thread for the whole session. It returns only after the stream
        /// closes, the terminate event fires or the idle limit passes, and the cleanup in the
        /// finally blocks has run.
        /// </summary>
        public void Run(Stream stream, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, byte negotiatedVersion)
        {

            // Created before the stream starts receiving, so Signal calls from request handling
            // during the session have an event to set.
            signalEvent = new ManualResetEvent(false);
            // Used as the watcher list when nothing is armed, so the later loops over watchers
            // iterate nothing.
            ArrayList emptyList = new ArrayList();

            try
            {
                using (ServerStream serverStream = new ServerStream(this, stream, remoteEndPoint, localEndPoint, encryption, negotiatedVersion))
                {
                    serverStream.Start();
                    // Published only after Start and cleared in the inner finally block.
                    // HandlesCommand and StartHandling therefore see a stream only while this loop
                    // can run.
                    lock (extensionCommandsLock)
                        this.extensionsServerStream = serverStream;
                    try
                    {
                        // Starts empty so the first pass always allocates. The array is rebuilt
                        // only when its size changes, with slots 0 and 1 always holding the
                        // terminate and signal events.
                        WaitHandle[] waitHandles = new WaitHandle[0];
                        DateTime clientTimeoutNotifyUtc = DateTime.UtcNow.AddSeconds(300);

                        while (!closed)
                        {
                            // Reset at the top of each pass, so a Signal raised after this point
                            // wakes the coming wait instead of being lost.
                            signalEvent.Reset();

                            ArrayList activeWatchers = null;

                            lock (watchers)
                            {
                                if (watchers.Count != 0)
                                {
                                    activeWatchers = new ArrayList();
                                    foreach (PostBoxWatcher watcher in watchers)
                                        if (watcher.ShouldActivelyWatch)
                                            activeWatchers.Add(watcher);
                                }
                            }

                            if (hadRequest)
                            {
                                hadRequest = false;
                                clientTimeoutNotifyUtc = DateTime.UtcNow.AddSeconds(300);
                            }

                            // The idle timeout applies only when no watcher is armed. After 300
                            // seconds without any request, availability is invalidated, 0xFE is
                            // sent and the loop ends; armed watchers keep the session open.
                            if (activeWatchers == null && DateTime.UtcNow > clientTimeoutNotifyUtc)
                            {
                                ProcessNewAvailabilityInfo(false, null, null);
                                serverStream.SendRequest(0xFE, new byte[0]);
                                break;
                            }

                            int waitTime;
                            // Waits 10 seconds when nothing is armed and 2.5 seconds otherwise.
                            // The timeout lets the loop recheck closed, the deadline and the
                            // watcher states even when nothing fires.
                            if (activeWatchers == null)
                            {
                                waitTime = 10000;
                                activeWatchers = emptyList;
                            }
                            else
                                waitTime = 2500;

                            // WaitAny accepts at most 64 handles. With more than 62 armed
                            // watchers, none of their handles are added and the loop relies on the
                            // 2.5-second timeout; for example, 62 watchers give 64 handles, while
                            // 63 give only 2.
                            int waitHandleCount = 2 + (activeWatchers.Count > 62 ? 0 : activeWatchers.Count);
                            if (waitHandles.Length != waitHandleCount)
                            {
                                waitHandles = new WaitHandle[waitHandleCount];
                                waitHandles[0] = terminateEvent;
                                waitHandles[1] = signalEvent;
                            }

                            // Slots from index 2 are refilled every pass, because the armed set
                            // can change even when its size does not.
                            if (waitHandleCount > 2)
                            {
                                int i = 2;
                                foreach (PostBoxWatcher watcher in activeWatchers)
                                    waitHandles[i++] = watcher.PostBox.WaitHandle;
                            }

                            // The result is 0 for the terminate event, 1 for the signal event, 2
                            // and up for a watched box, and WaitHandle.WaitTimeout (258) when
                            // nothing fired.
                            int result = WaitHandle.WaitAny(waitHandles, waitTime, false);
                            if (result == 0)
                            {
                                // Set here, outside watchingLock, before the same steps as the
                                // idle timeout.
                                terminated = true;
                                ProcessNewAvailabilityInfo(false, null, null);
                                serverStream.SendRequest(0xFE, new byte[0]);
                                break;
                            }

                            bool shouldDoSettingsManagerNotification;
                            bool shouldDoNetworkAvailabilityNotification;
                            // The flags are read and cleared together, so a callback arriving
                            // after this point sets them again and is sent on a later pass.
                            lock (watchingLock)
                            {
                                shouldDoSettingsManagerNotification = watchingSettingsManager && shouldNotifySettingsManager;
                                shouldNotifySettingsManager = false;
                                shouldDoNetworkAvailabilityNotification = watchingNetworkAvailability && shouldNotifyNetworkAvailability;
                                shouldNotifyNetworkAvailability = false;
                            }

                            if (shouldDoSettingsManagerNotification || shouldDoNetworkAvailabilityNotification)
                            {
                                // Goto manager for latest data

                                ServerInfo serverInfo = postBoxManager.GetInfo();

                                if (shouldDoSettingsManagerNotification)
                                {
                                    // Send notification of new SettingsManagerKey
                                    BinaryPackageWriter writer = new BinaryPackageWriter();
                                    writer.AddString(serverInfo.SettingsManagersKey);
                                    // Each notification waits for the peer's answer before the
                                    // loop continues, so notifications go out one at a time.
                                    using (BinaryPackageStream.WaitForAnswer wfa = serverStream.SendRequest(0x0C, writer.GetData())) // Version 6: BHRequestNrNewSettingsManagerKey
                                        wfa.Wait();
                                }

                                if (shouldDoNetworkAvailabilityNotification)
                                {
                                    // Send notification of new AvailabilityInfo
                                    BinaryPackageWriter writer = new BinaryPackageWriter();

                                    // Entries use the same type-byte layout that request 0x0E
                                    // reads: types 3 and 2 with GUID and ticks for version 6 and
                                    // up, and types 1 and 0 with only the GUID below that.
                                    if (serverInfo.AvailableRoutes != null)
                                    {
                                        foreach (ServerRouteInfo serverRouteInfo in serverInfo.AvailableRoutes)
                                        {
                                            if (negotiatedVersion >= 6) // For version 6 add routeID and publishedAtUtc
                                            {
                                                writer.AddByte(0x03); // Available
                                                writer.AddGuid(serverRouteInfo.RouteId);
                                                writer.AddLong(serverRouteInfo.PublishedAtUtc.Ticks);
                                            }
                                            else // For versions 1-5 add only routeID
                                            {
                                                writer.AddByte(0x01); // Available
                                                writer.AddGuid(serverRouteInfo.RouteId);
                                            }
                                        }
                                    }

                                    if (serverInfo.UnavailableRoutes != null)
                                    {
                                        foreach (ServerRouteInfo serverRouteInfo in serverInfo.UnavailableRoutes)
                                        {
                                            if (negotiatedVersion >= 6) // For version 6 add routeID and publishedAtUtc
                                            {
                                                writer.AddByte(0x02); // Unavailable
                                                writer.AddGuid(serverRouteInfo.RouteId);
                                                writer.AddLong(serverRouteInfo.PublishedAtUtc.Ticks);
                                            }
                                            else // For versions 1-5 add only routeID
                                            {
                                                writer.AddByte(0x00); // Unavailable
                                                writer.AddGuid(serverRouteInfo.RouteId);
                                            }
                                        }
                                    }

                                    using (BinaryPackageStream.WaitForAnswer wfa = serverStream.SendRequest(0x0D, writer.GetData())) // Version 8: BHRequestNrNetworkAvailability
                                        wfa.Wait();
                                }
                            }

                            // This holds for every outcome except termination, including the
                            // timeout value 258, so armed watchers are checked on every pass.
                            if (result >= 0)
                            {
                                foreach (PostBoxWatcher watcher in activeWatchers)
                                {
                                    // ShouldSignal disarms the watcher as it returns true, so
                                    // request 0x0A with the box name is sent once per batch of
                                    // arrivals, and each send waits for the peer's answer.
                                    if (watcher.ShouldSignal)
                                    {
                                        BinaryPackageWriter writer = new BinaryPackageWriter();
                                        writer.AddString(watcher.PostBoxName.ToString());
                                        using (BinaryPackageStream.WaitForAnswer wfa = serverStream.SendRequest(0x0A, writer.GetData()))
                                            wfa.Wait();
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        lock (extensionCommandsLock)
                            this.extensionsServerStream = null;
                    }
                }
            }
            finally
            {
                // Runs even if starting the stream failed. Setting terminated under watchingLock
                // makes later watch callbacks and new watch requests return early. The shared
                // watching client is taken out and disposed outside the lock.
                IClient myWatchingClient;
                lock (watchingLock)
                {
                    terminated = true;
                    myWatchingClient = watchingClient;
                    watchingClient = null;
                }

                ProcessNewAvailabilityInfo(false, null, null);

                if (null != myWatchingClient)
                    myWatchingClient.Dispose();

                // The field is cleared before the event is closed, so later Signal calls find null
                // rather than a closed event.
                ManualResetEvent ev = signalEvent;
                signalEvent = null;
                ev.Close();
            }

            // Any commands still awaiting an answer are failed with "Connection is closed". The
            // table is copied and cleared under the lock, so replies are sent without holding it;
            // an exception while replying ends the sweep.
            try
            {
                Hashtable serviceRequestsCopy;
                lock (this.extensionCommandsLock)
                {
                    serviceRequestsCopy = (Hashtable)outstandingRequests.Clone();
                    outstandingRequests.Clear();
                }
                foreach (EPO.Framework.Extensions.IExtensionCommandInfo commandInfo in serviceRequestsCopy.Values)
                    commandInfo.SendError("Connection is closed");
            }
            catch
            {
            }
        }
    }
}
