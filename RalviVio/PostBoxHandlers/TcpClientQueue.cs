/*
 * Forwards messages from one TCP destination post box to the network in batches, using a
 * background SendJob. ProcessMessage checks that the message's first to-device is a tcpip transit
 * matching this queue's connection string. It clones the message, moves that transit from To to
 * From, and passes both copies to SendJob.SendMessage. SendJob buffers the pairs in sendQueue, and
 * its Run loop takes up to 20 at a time and sends them with MessageManager.SendMultiple. Unsent
 * pairs, and anything still queued after a failure or at shutdown, are handed back through
 * MoveMessageBack. The events queueIsFilled, queueIsEmptyEnough and fullAvailable, together with
 * the lock on sendQueue, coordinate the handler thread and the job thread.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using EPO.Framework;
using EPO.Framework.Console;
using EPO.Framework.Log;
using EPO.Framework.Messaging;
using EPO.Framework.Threading;
using EPO.Framework.Xml;

namespace RalviVio.PostBoxHandlers
{
    public class TcpClientQueue : PostBoxHandler
    {
        private string connectionString;
        private byte[] encryptionKey;
        private PostBoxManager postBoxManager;
        /// <summary>
        /// Dispose sets this to null. ProcessMessage and OutputDebugInfo copy it into a local
        /// first, so each call works with a single reference.
        /// </summary>
        private SendJob sendJob;

		public override bool AllowCallOnStored
		{
			get { return false; }
		}

		public override bool AllowReentrant
		{
			get { return false; }
		}

		public override bool OneThreadOnly // If subclass supports reentrance, override this function and return false to allow this post box to be processed using multiple threads
		{
			get { return false; }
		}

		public override bool HandlesMessages
		{
			get { return true; }
		}

		#region SendJob

		private class SendJob : Job
		{
			private string connectionString;
			private byte[] encryptionKey;
			private MessageManager messageManager;
			private PostBox postBox;
			private PostBoxManager postBoxManager;
			private TcpIpTransit transit;

			/// <summary>
			/// When sendQueue reaches this size, queueIsEmptyEnough is reset, so SendMessage
			/// callers block until Run drains it below 25. For example, an enqueue that takes the
			/// count from 24 to 25 makes the next caller wait.
			/// </summary>
			private const int stopAcceptingAfter = 25;
			private bool stopped = false;
			private Queue sendQueue = new Queue(); //< List of Msg
			/// <summary>
			/// This starts set, so the first WaitAny in Run returns at once. Run resets it only
			/// when it finds sendQueue empty, so a later signal means a new pair has arrived.
			/// </summary>
			private ManualResetEvent queueIsFilled = new ManualResetEvent(true);
			private ManualResetEvent queueIsEmptyEnough = new ManualResetEvent(true);
			private int sendingNow = 0;

			private string errorMsg = null;

			/// <summary>
			/// This is set after a successful send or probe and reset after a failure. SendMessage
			/// waits on it for at most 10 ms, so a down link only adds a short pause per message.
			/// </summary>
			private ManualResetEvent fullAvailable = new ManualResetEvent(false);
			private object lastSetAvailable = null;
			private DateTime lastSetAvailableAt = DateTime.MinValue;
			/// <summary>
			/// SetAvailable(false) sets this to the post box's Count. Each later SendMessage
			/// decrements it and returns its message straight to the post box instead of queueing
			/// it. For example, 3 stored messages at failure make the next 3 calls bypass the
			/// queue.
			/// </summary>
			private int numberToFlush;

            /// <summary>
            /// These hold the batch being sent. Index i pairs an original message with its send
            /// copy, so an unsent copy can be returned as its original.
            /// </summary>
            private readonly Message[] origMessages = new Message[20];
			private readonly Message[] sendMessages = new Message[20];


            public SendJob(string connectionString, byte[] encryptionKey, PostBox postBox, PostBoxManager postBoxManager)
			{
				this.connectionString = connectionString;
				this.messageManager = new MessageManager(connectionString, null);
				this.encryptionKey = encryptionKey;
                this.transit = TcpIpTransit.CreateFromConnectionString(connectionString);
				this.postBox = postBox;
				this.postBoxManager = postBoxManager;
			}

			/// <summary>
			/// This path blocks until the queue is below the limit, then decides under the lock. A
			/// stopped job returns the message and empties the whole queue back to the post box. A
			/// non-flushing job enqueues the pair and signals Run. A flushing job only counts down
			/// numberToFlush and returns the message.
			/// </summary>
			public void SendMessage(Message origionalMessage, Message sendMessage)
			{
				if (this.numberToFlush == 0)
				{
					// If we are flushing (i.e. we expect this message to be part of
					// a batch being sent later, anyway) we don't wait for the network
					// to be available in order to get through as quicly as possible
					this.fullAvailable.WaitOne(10, false);
				}

				// This wait sits outside the lock so that Run can still take the lock and drain
				// the queue.
				this.queueIsEmptyEnough.WaitOne();

				bool moveToPostBox;

                lock (this.sendQueue)
				{
					if (this.stopped)
					{
						moveToPostBox = true;
					}
					else
					{
						moveToPostBox = false;
						if (this.numberToFlush == 0)
						{
							this.sendQueue.Enqueue(new Msg(origionalMessage, sendMessage));
							this.queueIsFilled.Set();
	
							if (this.sendQueue.Count < SendJob.stopAcceptingAfter)
								this.queueIsEmptyEnough.Set();
							else
								this.queueIsEmptyEnough.Reset();
							return;
						}
						else
						{
							this.numberToFlush--;
						}
					}
				}

				// This is reached only when the job is stopped or flushing. In both cases the
				// message goes back rather than onto the network.
				MoveMessageBack(origionalMessage, sendMessage);

				if (moveToPostBox)
					MoveSendQueueBackToPostBox();

			}

			/// <summary>
			/// A cached value older than 30 seconds is cleared first. Because of that, the
			/// comparison below then differs and a fresh value and time are recorded. With no
			/// NetworkManager the flush count is still updated, but nothing is cached.
			/// </summary>
			private void SetAvailable(bool what)
			{
				if (this.lastSetAvailableAt < (DateTime.UtcNow.AddSeconds(-30)))
				{
					this.lastSetAvailable = null;
				}

				lock (this.sendQueue)
				{
					if (what)
						this.numberToFlush = 0;
					else
						this.numberToFlush = this.postBox.Count;
				}

				if (!Object.Equals(what, this.lastSetAvailable))
				{
					NetworkManager networkManager = this.postBoxManager.NetworkManager;
					if (networkManager == null)
						return;

					this.lastSetAvailable = what;
					this.lastSetAvailableAt = DateTime.UtcNow;
				}
			}

			/// <summary>
			/// This returns the cached value when there is one. Otherwise it asks the
			/// NetworkManager and caches the answer. With no NetworkManager it reports true.
			/// </summary>
			private bool GetAvailable()
			{
				object available = this.lastSetAvailable;
				if (available == null)
				{
					NetworkManager networkManager = this.postBoxManager.NetworkManager;
					if (networkManager == null)
						return true;

					available = this.lastSetAvailable = networkManager.GetAvailable(transit, encryptionKey);
				}

				return (bool)available;
			}

            /// <summary>
            /// This drops references to the last batch, so those messages are not kept alive until
            /// the next batch overwrites the slots.
            /// </summary>
            private void ClearMessagesArrays()
            {
                for (int i = 0; i < this.origMessages.Length; i++)
                {
                    this.origMessages[i] = null;
                    this.sendMessages[i] = null;
                }
            }

			protected override object Run()
			{
				using (LogHolder log = new LogHolder(this.GetType()))
				{
					log.LogI("Queue {0}, starting...", this.connectionString);
					try
					{
						// WaitAny returns 0 for quit and 1 for queueIsFilled. A 10-second timeout
						// returns neither value, which leads into the idle probe branch below with
						// msgCount 0.
						WaitHandle[] handles = new WaitHandle[] { QuitWaitHandle, this.queueIsFilled };

						DateTime lastWorkedAt = DateTime.MinValue;
						TimeSpan interval = TimeSpan.FromMinutes(1);

						while (!ShouldQuit)
						{
							lock (this.sendQueue)
							{
								if (this.sendQueue.Count < SendJob.stopAcceptingAfter)
									this.queueIsEmptyEnough.Set();
								else
									this.queueIsEmptyEnough.Reset();
							}

							if (WaitHandle.WaitAny(handles, 10000, false) == 0)
								break;

							int msgCount = 0;
							int round = 1;

							this.sendingNow = 0;

							// The batch is gathered in up to three rounds, each filling free slots
							// of the 20. If the batch is not full, the loop sleeps 50 ms and waits
							// up to 500 ms for more pairs, and stops on timeout or quit. For
							// example, 5 queued pairs followed by 3 more arriving within the wait
							// produce one batch of 8.
							while (round <= 3 && !ShouldQuit)
							{
								lock (this.sendQueue)
								{
									while (msgCount < this.sendMessages.Length)
									{
										if (this.sendQueue.Count <= 0)
										{
											this.queueIsFilled.Reset();
											break;
										}

										Msg msg = (Msg)this.sendQueue.Dequeue();

										this.origMessages[msgCount] = msg.OrigionalMessage;
										this.sendMessages[msgCount] = msg.SendMessage;

										msgCount++;
										this.sendingNow = msgCount;
									}

									if (this.sendQueue.Count < SendJob.stopAcceptingAfter)
										this.queueIsEmptyEnough.Set();
									else
										this.queueIsEmptyEnough.Reset();
								}
								
								round++;

								if (msgCount < this.sendMessages.Length && msgCount < TcpClientQueue.SendJob.stopAcceptingAfter)
								{
									Thread.Sleep(50);
									if (WaitHandle.WaitAny(handles, 500, false) != 1) // Wait for timeout on queueIsFilled event
										break;
								}
								else
								{
									break;
								}
							}

							this.sendingNow = msgCount;

							if (msgCount > 0)
							{
								log.LogD("Queue {0}, sending now {1}", this.connectionString, msgCount);

                                // SendMultiple gets an array of exactly msgCount entries. The sent
                                // flags it fills decide, in the finally below, which messages go
                                // back.
                                Message[] messages = new Message[msgCount];
                                bool[] sent = new bool[msgCount];

								Array.Copy(this.sendMessages, messages, msgCount);

								int numSend = 0;
								try
								{
                                    lastWorkedAt = DateTime.UtcNow;
									try
									{
										messageManager.SendMultiple(messages, ref numSend, sent);
										if (numSend > 0)
											SetAvailable(true);

										this.fullAvailable.Set();
										this.errorMsg = null;
									}
									finally
									{
										// This runs whether SendMultiple returns or throws. Every
										// message not flagged as sent is returned before the catch
										// handles the error.
										for (int i = 0; i < msgCount; i++)
										{
											if (sent[i] == false)
											{
												MoveMessageBack(this.origMessages[i], this.sendMessages[i]);
											}
										}

										this.ClearMessagesArrays();

										messages = null;
										this.sendingNow = 0;
									}
								}
								catch (Exception x)
								{
									// On a failure the link is marked unavailable, which also
									// starts flushing. Queued pairs are returned, and the loop
									// waits one minute, or until quit, before trying again.
									this.fullAvailable.Reset();
									this.errorMsg = x.Message;
									SetAvailable(false);
									log.LogE("Queue {0}, Unable to send message: {1}", this.connectionString, x);
									this.sendingNow = 0;
									MoveSendQueueBackToPostBox();
									this.ClearMessagesArrays();
									messages = null;
									QuitWaitHandle.WaitOne(interval, false);
								}

							}
							else
							{
								this.sendingNow = 0;
								// While the link is idle and enabled, the queue probes with
								// GetInfo at most once per minute since it last worked. Success
								// marks the link available and waits 10 seconds. Failure takes the
								// same steps as a failed send.
								if (this.postBoxManager.NetworkManager == null || this.postBoxManager.NetworkManager.GetEnabled(this.transit, this.encryptionKey))
								{
									bool available = GetAvailable();
									if ((lastWorkedAt + interval) < DateTime.UtcNow)
									{
										try
										{
                                            lastWorkedAt = DateTime.UtcNow;
											this.messageManager.GetInfo();
											SetAvailable(true);
											this.errorMsg = null;

											this.fullAvailable.Set();
											this.ClearMessagesArrays();

											QuitWaitHandle.WaitOne(10000, false);
										}
										catch (Exception x)
										{
											this.fullAvailable.Reset();
											this.errorMsg = x.Message;
											SetAvailable(false);

											log.LogI("Queue {0}, Still not available: {1}", this.connectionString, x);

											MoveSendQueueBackToPostBox();
											this.ClearMessagesArrays();

											QuitWaitHandle.WaitOne(interval, false);
										}
									}
								}
							}
						}
					}
					catch (Exception x)
					{
						log.LogE("Queue {0}, Something is very wrong while sending messages: {1}", this.connectionString, x);
						throw;
					}
					finally
					{
						// Setting stopped makes later SendMessage calls return messages instead of
						// queueing them. Errors while emptying the queue are swallowed, so the
						// shutdown is still logged.
						this.stopped = true;
						try
						{
							MoveSendQueueBackToPostBox();
						}
						catch
						{
						}
						log.LogI("Queue {0}, shut down...", this.connectionString);
					}
				}

				return null;
			}

			protected void MoveMessageBack(Message origionalMessage, Message sendMessage)
			{
				// we want to avoid going thru resolve protocol more than once for a message
				// if that happens the message will be put into the send queue at the sixth
				// hop

				if (sendMessage.To.GetFirst() is ResolveTransit)
				{
					try
					{
						postBoxManager.InPostBox.DirectStore(sendMessage);
						return;
					}
					catch { }
				}

				// Other messages go back untouched to this queue's post box. If that store throws,
				// the pair is queued again so that it is kept in memory.
				try
				{
					postBox.DirectStore(origionalMessage);
				}
				catch
				{
					lock (this.sendQueue)
					{
						this.sendQueue.Enqueue(new Msg(origionalMessage, sendMessage));
					}
				}
			}

			/// <summary>
			/// The queue is drained into a local list under the lock, and each pair is returned
			/// after the lock is released. Setting queueIsEmptyEnough wakes blocked SendMessage
			/// callers.
			/// </summary>
			protected void MoveSendQueueBackToPostBox()
			{
				ArrayList list = new ArrayList();

                lock (this.sendQueue)
				{
					while (this.sendQueue.Count > 0)
					{
						Msg msg = (Msg)this.sendQueue.Dequeue();
						list.Add(msg);
					}
					this.queueIsEmptyEnough.Set();
				}

				foreach (Msg msg in list)
				{
					MoveMessageBack(msg.OrigionalMessage, msg.SendMessage);
				}
			}

			/// <summary>
			/// After marking the job stopped and draining, this releases both events, so any
			/// SendMessage still waiting goes on, sees stopped and returns its message. The short
			/// sleep and second drain pick up pairs that MoveMessageBack re-queued meanwhile.
			/// </summary>
			protected override void AfterRun()
			{
				lock (this.sendQueue)
				{
					this.stopped = true;
					MoveSendQueueBackToPostBox();
				}

				this.fullAvailable.Set();

				this.queueIsEmptyEnough.Set();

				Thread.Sleep(50);

				MoveSendQueueBackToPostBox();
				this.ClearMessagesArrays();

				base.AfterRun();
			}

			public void OutputDebugInfo()
			{
				// The total counts the batch in flight plus the queued pairs. The colour shows
				// whether the last send or probe left an error message.
				int totalToSend;
				string errorMsg;

				lock (this.sendQueue)
				{
                    totalToSend = this.sendingNow;
					totalToSend += this.sendQueue.Count;
					errorMsg = this.errorMsg;
				}

				bool enabled;
				if (this.postBoxManager.NetworkManager == null)
				{
					enabled = true;
				}
				else
				{
					enabled = this.postBoxManager.NetworkManager.GetEnabled(transit, encryptionKey);
				}

				bool available = GetAvailable();

				ConsoleColor color;
				string str;
				if (errorMsg == null)
				{
					if (totalToSend > 0)
					{
						color = ConsoleColor.White;
						str = String.Format("{0} message(s) in direct send queue", totalToSend);
					}
					else
					{
						color = ConsoleColor.DarkGray;
						str = "no messages in direct send queue";
					}
				}
				else
				{
					if (totalToSend > 0)
					{
						color = ConsoleColor.Red;
						str = String.Format("{0} message(s) in direct send queue: {1}", totalToSend, errorMsg);
					}
					else
					{
						color = ConsoleColor.DarkRed;
						str = "no messages in direct send queue: " + errorMsg;
					}
				}

				if (enabled)
				{
					using (UsingForeColor c = new UsingForeColor(color))
					{
						Output.WriteLine("       -> {0}", str);
					}
				}
				else
				{
					using (UsingForeColor c = new UsingForeColor(color))
					{
						Output.WriteLine("       -> [Disabled] {0}", str);
					}
				}
			}

			#region private class Msg

			/// <summary>
			/// OrigionalMessage still has its tcpip hop and is what returns to the post box.
			/// SendMessage is the stripped copy given to the network.
			/// </summary>
			private class Msg
			{
				public Message OrigionalMessage;
				public Message SendMessage;

				public Msg(Message origionalMessage, Message sendMessage)
				{
					this.OrigionalMessage = origionalMessage;
					this.SendMessage = sendMessage;
				}
			}

			#endregion
		}

		#endregion

		public TcpClientQueue(PostBoxManager postBoxManager, PostBox postBox, string connectionString, byte[] encryptionKey) :
			base(postBox)
		{
			this.postBoxManager = postBoxManager;
            this.connectionString = connectionString;
			// The job starts running as soon as the handler is constructed, before the handler
			// itself is started.
			this.sendJob = new SendJob(connectionString, encryptionKey, postBox, postBoxManager);
			sendJob.Start();
			this.encryptionKey = encryptionKey;
		}

		private bool disposing = false;

		/// <summary>
		/// Clearing sendJob and setting disposing first makes concurrent ProcessMessage calls store
		/// messages back into the post box. The job is asked to quit before base disposal. Join
		/// then waits for Run to finish returning its queue.
		/// </summary>
		protected override void Dispose(bool disposed)
		{
			this.disposing = true;
			Job sendJob = this.sendJob;
			this.sendJob = null;
			if (sendJob != null)
				sendJob.AskToQuit();
			
			base.Dispose(disposed);

			if (sendJob != null)
				sendJob.Join();
		}

		protected override void Tick()
		{
		}

		protected override void ProcessMessage(Message messageObj, out int waitMs)
		{
			waitMs = -1;

			SendJob sendJob = this.sendJob;
			if (sendJob == null || this.disposing)
			{
				this.PostBox.Store(messageObj);
				return;
			}

            TcpIpTransit tcpipTransit = messageObj.To.GetFirst() as TcpIpTransit;
            if (tcpipTransit == null)
                throw new ApplicationException("Message's first to-device must have protocol tcpip");

            tcpipTransit.Validate();

            // The key is "device:destinationPort", plus "#sourcePort" when that port is non-zero.
            // For example, device h, port 80 and source 5000 give "h:80#5000". It is compared
            // case-insensitively with the connection string, which TcpProtocol takes from the post
            // box name.
            string tcpipQueue = String.Format(CultureInfo.InvariantCulture, "{0}:{1}", tcpipTransit.Device, tcpipTransit.DestinationPort);
            if (tcpipTransit.SourcePort != 0)
            {
                tcpipQueue += String.Format(CultureInfo.InvariantCulture, "#{0}", tcpipTransit.SourcePort);
            }

            if (String.Compare(tcpipQueue, this.connectionString, true, CultureInfo.InvariantCulture) != 0)
            {
                throw new ApplicationException(String.Format("Tcpip protocol encountered message in the wrong queue (queue to {0}, message to {1})",
                    this.connectionString, tcpipQueue));
            }

			// The clone is taken before the hop is moved, so the original form with its tcpip
			// transit can be stored again if sending fails.
			Message cloneMessage = messageObj.Clone();

            messageObj.To.RemoveAt(0);
            messageObj.From.Add(tcpipTransit);
			messageObj.UnCacheXml(true);

            sendJob.SendMessage(cloneMessage, messageObj);
		}

		public override void OutputDebugInfo()
		{
			SendJob sendJob = this.sendJob;
			if (sendJob == null)
			{
				Output.WriteLine("       -> no send queue started (yet)");
				return;
			}

            sendJob.OutputDebugInfo();
		}
	}
}
