/*
 * Routes messages whose first to-device is a tcpip transit into one post box per destination under
 * "Protocol/Tcpip/Queues/", and starts a TcpClientQueue for each such post box. ProcessMessage
 * stores the message and starts a handler the first time a destination is seen. MonitorThread
 * scans all post boxes after 10 seconds and then every 60 seconds, starting handlers for queue
 * post boxes that have none yet. Both paths share the sorted alreadyStartedQueues list under its
 * lock. A name is added before its handler starts and removed if starting throws, so a later pass
 * can try again.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Globalization;
using EPO.Framework.Log;
using EPO.Framework.Messaging;
using EPO.Framework.Threading;
using EPO.Framework.Xml;

namespace RalviVio.PostBoxHandlers
{
    public class TcpProtocol : PostBoxHandler
    {
        #region MonitorThread
        private class MonitorThread : BackgroundJob
        {
            private TcpProtocol tcpProtocol;
            private PostBoxManager postBoxManager;

            public MonitorThread(TcpProtocol tcpProtocol, PostBoxManager postBoxManager)
            {
                this.postBoxManager = postBoxManager;
                this.tcpProtocol = tcpProtocol;
            }

            protected override object Run()
            {
                int firstTime = 10000;
                int notFirstTime = 60000;

                int waitTime = firstTime;

                // The first scan runs after 10 seconds and later scans every 60 seconds. The loop
                // ends when quit is signalled.
                while (!QuitWaitHandle.WaitOne(waitTime, false))
                {
                    waitTime = notFirstTime;

                    ArrayList list = new ArrayList();

                    IList postBoxes = this.postBoxManager.GetAllPostBoxes();

                    lock (tcpProtocol.alreadyStartedQueues)
                    {
                        foreach (PostBox postBox in postBoxes)
                        {
                            try
                            {
                                int lastSlash = postBox.Name.LastIndexOf('/');
                                if (lastSlash < 0)
                                    continue;

                                // Only names whose parent is exactly "Protocol/Tcpip/Queues"
                                // qualify. For example, "Protocol/Tcpip/Queues/h:80" matches, and
                                // deeper names do not.
                                if (!PostBoxName.AreNamesEqual("Protocol/Tcpip/Queues", postBox.Name.Substring(0, lastSlash)))
                                    continue;

                                // BinarySearch needs a sorted list, which is why every Add below
                                // is followed by Sort.
                                if (tcpProtocol.alreadyStartedQueues.BinarySearch(postBox.Name) >= 0)
                                    continue;

                                list.Add(postBox.Name);

                                tcpProtocol.alreadyStartedQueues.Add(postBox.Name);
                                tcpProtocol.alreadyStartedQueues.Sort();
                            }
                            catch { }
                        }
                    }

                    // Handlers are started outside the lock. A name whose start throws is taken
                    // out of the list so the next scan retries it.
                    foreach (string postBoxName in list)
                    {
                        try
                        {
                            tcpProtocol.StartClientPostBoxHandlerFor(postBoxManager, postBoxName, EPO.Framework.Messaging.Encryption.Configuration.DefaultEncryptionKey);
                        }
                        catch
                        {
                            lock (tcpProtocol.alreadyStartedQueues)
                            {
                                tcpProtocol.alreadyStartedQueues.Remove(postBoxName);
                            }
                        }
                    }
                }

                return null;
            }
        }
        #endregion

        private MonitorThread monitorThread;
		private PostBoxManager postBoxManager;

		/// <summary>
		/// The text after the third slash, trimmed, becomes the queue's connection string. For
		/// example, "Protocol/Tcpip/Queues/h:80#5000" gives "h:80#5000". Names with fewer than
		/// three slashes are ignored.
		/// </summary>
		private void StartClientPostBoxHandlerFor(PostBoxManager postBoxManager, string postBoxName, byte[] encryptionKey)
		{
			int i = postBoxName.IndexOf('/');
            if (i < 0)
				return;

			i = postBoxName.IndexOf('/',i+1);
			if (i < 0)
				return;

			i = postBoxName.IndexOf('/',i+1);
			if (i < 0)
				return;

			TcpClientQueue handler = new TcpClientQueue(postBoxManager, postBoxManager.Get(postBoxName), postBoxName.Substring(i + 1).Trim(), encryptionKey);
			handler.Start();
		}

		public override bool AllowCallOnStored
		{
			get { return true; }
		}

		public override bool AllowReentrant
		{
			get { return true; }
		}

		public override bool OneThreadOnly // If subclass supports reentrance, override this function and return false to allow this post box to be processed using multiple threads
		{
			get { return false; }
		}

		public override bool HandlesMessages
		{
			get { return true; }
		}

		private ArrayList alreadyStartedQueues = new ArrayList();

		public TcpProtocol(PostBoxManager postBoxManager)
			: base(postBoxManager.Get(PostBoxName.SystemProtocolRootPostBox + "/Tcpip"))
		{
			this.postBoxManager = postBoxManager;
		}

		public override void Start()
		{
			base.Start();
			this.monitorThread = new MonitorThread(this, this.postBoxManager);
			this.monitorThread.Start();
		}

		/// <summary>
		/// The monitor is asked to quit but is not waited for.
		/// </summary>
		protected override void Dispose(bool disposed)
		{
			base.Dispose(disposed);

			if (disposed)
			{
				if (this.monitorThread != null)
				{
					this.monitorThread.AskToQuit();
					this.monitorThread = null;
				}
			}
		}

		/// <summary>
		/// For example, device h, port 80 and source port 0 give "Protocol/Tcpip/Queues/h:80". Keys
		/// that are empty, contain '/', lack ':' or fail PostBoxName.IsNameValid are rejected.
		/// </summary>
		private static string GetQueuePostBoxName(TcpIpTransit tcpipTransit)
		{
			string tcpipQueue = String.Format(CultureInfo.InvariantCulture, "{0}:{1}", tcpipTransit.Device, tcpipTransit.DestinationPort);

			if (tcpipTransit.SourcePort != 0)
				tcpipQueue += String.Format(CultureInfo.InvariantCulture, "#{0}", tcpipTransit.SourcePort);

			if (tcpipQueue.Length == 0 || tcpipQueue.IndexOf('/') >= 0 || (tcpipQueue.IndexOf(':') < 0) || !PostBoxName.IsNameValid(tcpipQueue))
			{
                throw new ApplicationException(
					String.Format("Tcpip protocol encountered an invalid destination address {0}", tcpipQueue));
			}

			return "Protocol/Tcpip/Queues/" + tcpipQueue;
		}

		protected override void Tick()
		{
		}

		protected override void ProcessMessage(Message messageObj, out int waitMs)
		{
			waitMs = -1;

            TcpIpTransit tcpipTransit = messageObj.To.GetFirst() as TcpIpTransit;
            if (tcpipTransit == null)
                throw new ApplicationException("Message's first to-device must have protocol tcpip");

            tcpipTransit.Validate();

			string queuePBName = GetQueuePostBoxName(tcpipTransit);

			PostBox postBox = this.postBoxManager.Get(queuePBName);
			postBox.Store(messageObj);

			// The post box's own Name is used as the key, so it matches the names MonitorThread
			// reads from GetAllPostBoxes.
			queuePBName = postBox.Name;
			lock (this.alreadyStartedQueues)
			{
				if (this.alreadyStartedQueues.BinarySearch(queuePBName) >= 0)
					return;

				this.alreadyStartedQueues.Add(queuePBName);
				this.alreadyStartedQueues.Sort();
			}

			try
			{
                StartClientPostBoxHandlerFor(this.postBoxManager, queuePBName, EPO.Framework.Messaging.Encryption.Configuration.DefaultEncryptionKey);
			}
			catch
			{
				lock (this.alreadyStartedQueues)
				{
					this.alreadyStartedQueues.Remove(queuePBName);
				}
			}
		}
	}
}
