/*
 * Runs as a background job that drains a changing set of post boxes for one route id and forwards
 * each message according to that id. The fixed self id moves messages into the local incoming post
 * box. The fixed everybody id stores one copy per known device. Any other id is looked up in the
 * network manager and either sent in batches to a remote client or, when no connection string is
 * given, prefixed with the route's transit and stored locally. Another thread replaces the post
 * box list through the Start/Add/Finished building calls, which swap the list under lockObject and
 * signal waitEvent so that Run's wait loop picks it up. Connection state and remote route lists
 * are kept under availabilityLock, announced through the manager's
 * SignalAvailabilityMightBeChanged and read back by BuildAvailability.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using EPO.Framework;
using EPO.Framework.Console;
using EPO.Framework.Log;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Threading;

namespace RalviVio.ConnectionHandlers
{
	/// <summary>
	/// One connector per route id; its Run loop is the only reader of the post boxes, while list
	/// updates, availability callbacks, debug output and sorting arrive from other threads.
	/// </summary>
	public class ResolveConnector
		: BackgroundJob
		, IDebugInfoWriter
		, IClientNetworkAvailabilityWatcher
		, IComparable
	{
		/// <summary>
		/// Up and Down decide what BuildAvailability reports for this route; Unknown is the initial
		/// state and the state used by the self and everybody routes, for which nothing is
		/// reported.
		/// </summary>
		private enum ConnectionState
		{
			Up, Down, Unknown,
		}

		/// <summary>
		/// Fixed ids that Run tests before any network lookup; connectors with either id never open
		/// a client and are skipped by OutputDebugInfo.
		/// </summary>
		public static readonly Guid SelfRouteId     = new Guid("11111111-1111-1111-1111-111111111111");
		public static readonly Guid EverybodyRouteId= new Guid("22222222-2222-2222-2222-222222222222");
		private readonly ResolveConnectorManager manager;
		private readonly Guid routeId;

		public ResolveConnector(ResolveConnectorManager manager, Guid routeId)
		{
			this.manager	= manager;
			this.routeId	= routeId;
		}

		public Guid RouteId{get{return routeId;}}

		private readonly object lockObject = new Object();
		/// <summary>
		/// Exists only while Run is active (created at its start, closed and nulled in its
		/// finally), so callers must tolerate null.
		/// </summary>
		private ManualResetEvent waitEvent = null;
		/// <summary>
		/// Destination device name used by CompareTo; Run sets it to an empty string while the
		/// route is unknown or disabled, which sorts such connectors before named ones.
		/// </summary>
		private string sortString;

		/// <summary>
		/// Copies the field to a local first so a concurrent close and null in Run's finally cannot
		/// cause a null dereference here; an exception from setting an already closed event is
		/// swallowed.
		/// </summary>
		public void Signal()
		{
			ManualResetEvent ev = waitEvent;
			if (ev != null)
			{
				try
				{
					ev.Set();
				}catch {}
			}
		}

		/// <summary>
		/// Exists only between StartBuildingPostBoxesList and FinishedBuildingPostBoxesList;
		/// AddPostBoxToList must be called inside that window.
		/// </summary>
		private ArrayList newPostBoxesList = null;
		/// <summary>
		/// Replaced as a whole and never changed in place, so Run and OutputDebugInfo can keep
		/// using the reference they took under lockObject.
		/// </summary>
		private ArrayList postBoxes = new ArrayList();

		public void StartBuildingPostBoxesList()
		{
			newPostBoxesList = new ArrayList();
		}

		public void AddPostBoxToList(PostBox pb)
		{
			newPostBoxesList.Add(pb);
		}

		public void FinishedBuildingPostBoxesList()
		{
			try
			{
				lock (lockObject)
				{
					// Compares element by element by reference, so the same boxes in a different
					// order count as a change; an identical list returns without signalling, which
					// spares Run from rebuilding its wait handles.
					if (postBoxes.Count == newPostBoxesList.Count)
					{
						bool equal = true;
						for (int i=0; i<postBoxes.Count; i++)
						{
							if (postBoxes[i] != newPostBoxesList[i])
							{
								equal = false;
								break;
							}
						}
						if (equal)
						{
							return;
						}
					}
					postBoxes = newPostBoxesList;
				}
				// Signalled outside the lock after the swap, so Run's Reset-then-read under
				// lockObject cannot miss the new list.
				Signal();
			}
			finally
			{
				// Runs even on the early return above, so a later AddPostBoxToList without a new
				// start call fails instead of silently adding to a finished list.
				newPostBoxesList = null;
			}
		}

		/// <summary>
		/// Read cursor shared by ReadNext calls; readPostBoxIdx is kept across passes, so each pass
		/// resumes after the box that was read last.
		/// </summary>
		private ArrayList readPostBoxes;
		private int readPostBoxIdx = -1;
		/// <summary>
		/// Per box flag set when the box was found empty in the current pass, so ReadNext skips it
		/// until StartReadingPostboxes clears the flags.
		/// </summary>
		private bool[] readPostBoxFinished = new bool[0];

		/// <summary>
		/// Called by Run once per wakeup; reallocates the flag array only when the box count
		/// changed. With three boxes and readPostBoxIdx at 1, the next read starts at box 2.
		/// </summary>
		private void StartReadingPostboxes(ArrayList postBoxes)
		{
			readPostBoxes = postBoxes;
			if (postBoxes != null)
			{
				if (readPostBoxFinished.Length != postBoxes.Count)
				{
					readPostBoxFinished = new bool[postBoxes.Count];
				}

				for (int i=0; i<postBoxes.Count; i++)
				{
					readPostBoxFinished[i] = false;
				}
			}
		}

		/// <summary>
		/// Round robin over the boxes: each call advances the cursor at most Count times and
		/// returns the first message found. A box that yields a message is not marked, so with
		/// boxes A, B, C all holding messages successive calls return A, B, C, A; a box that yields
		/// nothing is marked finished, and null means every box is empty or marked.
		/// </summary>
		public Message ReadNext(out PostBox postBox)
		{
			if (readPostBoxes == null)
			{
				postBox = null;
				return null;
			}

			int idx = readPostBoxes.Count;
			while (idx-- > 0)
			{
				readPostBoxIdx ++;
				if (readPostBoxIdx >= readPostBoxes.Count)
				{
					readPostBoxIdx = 0;
				}
				if (!readPostBoxFinished[readPostBoxIdx])
				{
					PostBox pb = (PostBox)readPostBoxes[readPostBoxIdx];

					Message msg = pb.Extract();

					if (msg != null)
					{
						postBox = pb;

						// Counters are updated under lockObject because OutputDebugInfo reads and
						// resets them from another thread.
						lock (lockObject)
						{
							processedCount ++;
							processedCountSinceReset ++;
							processedCharsCount += msg.MessageAsString.Length;
							processedCharsCountSinceReset += msg.MessageAsString.Length;
						}

						return msg;
					}
					else
					{
						readPostBoxFinished[readPostBoxIdx] = true;
					}
				}
			}

			postBox = null;
			return null;
		}

		/// <summary>
		/// Takes the client by ref so the caller's variable becomes null, which Run uses as its
		/// signal to reconnect; exceptions from Dispose are swallowed.
		/// </summary>
		private static void CloseClient(ref IClient client)
		{
			if (client != null)
			{
				try
				{
					((IDisposable)client).Dispose();
				}catch
				{}
				client = null;
			}
		}

		/// <summary>
		/// messages and postBoxes are parallel lists: postBoxes[i] is the box messages[i] came
		/// from. On success both lists are left as they are for the caller to clear; on failure the
		/// client parameter is closed (only this local reference is nulled), every message whose
		/// result flag is still false is stored back into its own box, both lists are cleared and
		/// the exception is rethrown.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "RalviVio.PostBox.DirectStore(EPO.Framework.Messaging.Message)")]
		private void SendBatch(IClient client, ArrayList messages, ArrayList postBoxes)
		{
			Message[] msgArray = (Message[])messages.ToArray(typeof(Message)); 

			// Some of the messages might fail when using sendmultipe - 
			// failed messages should be put back in the postbox afterwards
			bool[] resultArray = new bool[msgArray.Length];

			try
			{
				// Sending timeout is unused but needed for function 'sendmultiple'
				int sendingTimeout = 0;
				client.SendMultiple(msgArray, ref sendingTimeout, resultArray);
			}
			catch
			{
				// After an error, always close connection - old server (1.1) could have 
				// sent the remaining messages to the server, but after that experienced 
				// an exception while sending the response. Never checkin this connection 
				// again
				CloseClient(ref client);

				// First put-back failure is logged as an error, later ones only at debug level, so
				// one broken box does not flood the log.
				bool error = false;

				// Put back messages
				for (int i=0; i<msgArray.Length; i++)
				{
					if (resultArray[i] == false)
					{
						try
						{
							PostBox pb = (PostBox)postBoxes[i];
							pb.DirectStore(msgArray[i]);
						}
						catch (Exception e)
						{
							if (error)
							{
								EPOApp.LogD("Error putting messages back after not being able to send messages: {0}", e);
							}
							else
							{
								EPOApp.LogE("Error putting messages back after not being able to send messages: {0}", e);
								error = true;
							}
						}
					}
				}
				// Clearing here keeps Run's finally block from storing the same messages back a
				// second time.
				messages.Clear(); postBoxes.Clear();
				throw;
			}
		}

		private ConnectionState connectionState = ConnectionState.Unknown;
		/// <summary>
		/// Stamped on every state change and passed as the timestamp in ServerRouteInfo and
		/// SetRouteAvailable.
		/// </summary>
		private DateTime connectionStatePublishedAtUtc = DateTime.UtcNow;

		
		/// <summary>
		/// Acts only on an actual change. The manager is told only when entering or leaving Up, and
		/// entering Up counts only once availability info is valid: Up to Down informs, Down to Up
		/// with invalid info does not, Unknown to Down never does. The manager call is made outside
		/// the lock.
		/// </summary>
		private void SetConnectionState(ConnectionState cs)
		{
			bool inform = false;

			lock (availabilityLock)
			{
				if (cs != connectionState)
				{
					connectionStatePublishedAtUtc = DateTime.UtcNow;
					// Only inform when going up, or when leaving the up state
					if (cs == ConnectionState.Up || connectionState == ConnectionState.Up)
					{
						inform = availabilityInfoValid || cs != ConnectionState.Up; 
					}
					connectionState = cs;
				}
			}
			if (inform)
			{
				manager.SignalAvailabilityMightBeChanged();
			}
		}

		#region IClientNetworkAvailabilityWatcher Members

		/// <summary>
		/// Guards connectionState, its timestamp and the two remote route arrays; BuildAvailability
		/// and the debug output read them under it.
		/// </summary>
		readonly object availabilityLock = new object();
		/// <summary>
		/// True only after a GetInfo from the expected device succeeded on the current connection;
		/// reset on reconnect, on errors and in the local modes.
		/// </summary>
		bool availabilityInfoValid = false;
		private ServerRouteInfo[] availableRoutes = null;
		private ServerRouteInfo[] unavailableRoutes = null;
		/// <summary>
		/// True when the client accepted BeginWatchNetworkAvailability, and also set in the modes
		/// without a remote client; while false, Run polls GetInfo itself.
		/// </summary>
		private bool amGettingNetworkAvailabilityNotifications = false;

		/// <summary>
		/// Takes a snapshot under the lock and calls the builder outside it. Up reports this route
		/// as available together with the remote lists (null until the info is valid); Down reports
		/// it as unavailable; Unknown adds nothing.
		/// </summary>
		public void BuildAvailability(NetworkAvailabilityBuilder builder)
		{
			ServerRouteInfo ownRouteinfo = null;
			ConnectionState ownConnectionState;
			ServerRouteInfo[] availableRoutes = null;
			ServerRouteInfo[] unavailableRoutes = null;

			// First, read this object's information
			lock (availabilityLock)
			{
				ownConnectionState = connectionState;

				switch (ownConnectionState)
				{
					case ConnectionState.Up:
						ownRouteinfo = new ServerRouteInfo(routeId, connectionStatePublishedAtUtc);
						if (availabilityInfoValid)
						{
							availableRoutes = this.availableRoutes;
							unavailableRoutes = this.unavailableRoutes;
						}
						break;
					case ConnectionState.Down:
						ownRouteinfo = new ServerRouteInfo(routeId, connectionStatePublishedAtUtc);
						break;
				}
			}
			// Then, process it to the builder
			switch (ownConnectionState)
			{
				case ConnectionState.Up:
					builder.ProcessAvailable(ownRouteinfo, availableRoutes, unavailableRoutes);
					break;
				case ConnectionState.Down:
					builder.ProcessUnavailable(ownRouteinfo);
					break;
			}
		}

		/// <summary>
		/// Clones and sorts both arrays so the stored copies are independent of the caller's arrays
		/// and the equality test does not depend on order. The new lists are always stored; the
		/// manager is informed only when the route is Up, the info valid, and either list changed.
		/// </summary>
		private void ProcessNewAvailabilityInfo(
			ServerRouteInfo[] availableRoutes, ServerRouteInfo[] unavailableRoutes
			)
		{
			bool inform = false;
			if (availableRoutes != null)
			{
				availableRoutes = (ServerRouteInfo[])availableRoutes.Clone();
				Array.Sort(availableRoutes);
			}
			if (unavailableRoutes != null)
			{
				unavailableRoutes = (ServerRouteInfo[])unavailableRoutes.Clone();
				Array.Sort(unavailableRoutes);
			}
			// Do some quick checking, and publish the news if we should inform
			lock (availabilityLock)
			{
				if (connectionState == ConnectionState.Up 
					& availabilityInfoValid 
					&& (!Helper.AreArraysEqual(availableRoutes, this.availableRoutes)
					|| !Helper.AreArraysEqual(unavailableRoutes, this.unavailableRoutes)))
				{
					inform = true;
				}
				this.availableRoutes = availableRoutes;
				this.unavailableRoutes = unavailableRoutes;
			}
			if (inform)
			{
				manager.SignalAvailabilityMightBeChanged();
			}
		}

		/// <summary>
		/// Callback from the client's availability watch; feeds the same path as the polled GetInfo
		/// result.
		/// </summary>
		public void WeHaveNewAvailabilityInfo(
			ServerRouteInfo[] availableRoutes, ServerRouteInfo[] unavailableRoutes
			)
		{
			ProcessNewAvailabilityInfo(availableRoutes, unavailableRoutes);
		}


		/// <summary>
		/// The client's availability watch has ended, so Run falls back to polling GetInfo.
		/// </summary>
		public void Shutdown(Exception reason)
		{
			amGettingNetworkAvailabilityNotifications = false;
		}


		/// <summary>
		/// Set by InformOfAvailabilityChanges and on every new connection; the send step then
		/// pushes this node's route lists to the remote side, and otherwise does so at most every
		/// two minutes.
		/// </summary>
		private bool shouldInformOfAvailabilityChanges = true;
		private DateTime lastInformOfAvailabilityChangesUtc = DateTime.MinValue;

		public void InformOfAvailabilityChanges()
		{
			shouldInformOfAvailabilityChanges = true;
		}

		#endregion

		#region BackgroundJob Members

		///<exception cref="Exception">When something goes wrong</exception>
		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "RalviVio.Message.Clone()")]
		protected override object Run()
		{
			// Connection details survive loop passes so an open client is reused until it is
			// closed, detected as closed, or the connection string changes; the finally block
			// always closes it.
			IClient client = null;
			string	connectionString = null;
			byte[]	encryptionKey = null;

			try
			{
				lock (lockObject)
				{
					processRunTime.Start();
					// Created already signalled, so the first WaitAny returns at once and the
					// first pass runs without waiting.
					waitEvent = new ManualResetEvent(true);
				}

				// Starts true so the first pass with a client performs the availability check.
				bool refreshConnectionString = true;
				WaitHandle[] handles = new WaitHandle[0];

				// Start with the 'Self' and/or 'quit' handles, as we always have work with them
				WaitHandle[] selfHandles = new WaitHandle[] {QuitWaitHandle, waitEvent};

				handles = selfHandles;

				// Never reassigned, so a repeat run waits only on quit and waitEvent; it acts as a
				// back-off delay that ignores the post box handles until the timeout or a list
				// change.
				WaitHandle[] hList = selfHandles;

				// Defaults to 10 s; the branches below set 0 for an immediate repeat, 5 s after a
				// send or info error, 20 s when idle and connected, and 30 s when the route is
				// unreachable or the device does not match.
				int waitTimeOut = 10 * 1000;
				object oldmsgBoxes=null;
				bool repeatRun = false;
				// Time of the last successful GetInfo poll; DateTime.MinValue forces a poll on the
				// next pass.
				DateTime getInfoAtUtc = DateTime.MinValue;

				#region Loop

				while (true)
				{
					WaitHandle[] curHandles;
					ArrayList msgBoxes;

					// Reset and list read happen under the same lock that
					// FinishedBuildingPostBoxesList uses, so a swap after this point sets the
					// event again and the next wait sees it.
					lock (lockObject)
					{
						// Make sure the 'signalled' event it released
						// If it's being signalled at this point, 
						// the changes we are to make at this point will
						// be made (or are already made), so we can
						// safely release it now.
						waitEvent.Reset();

						msgBoxes = postBoxes;
					}

					if (repeatRun)
					{
						// Use old handles
						curHandles = hList;
					}
					else
					{
						// Rebuild handles, if needed
						if (handles.Length != 2 + msgBoxes.Count)
						{
							// Slot 0 is always the quit handle and slot 1 waitEvent; only WaitAny
							// returning 0 ends the loop.
							handles = new WaitHandle[2 + msgBoxes.Count];
							handles[0] = QuitWaitHandle;
							handles[1] = waitEvent;
						}

						// Rebuild handles, if needed
						if (oldmsgBoxes != msgBoxes)
						{
							// Post box handles follow the order of msgBoxes, starting at slot 2.
							for (int i=0; i<msgBoxes.Count; i++)
							{
								PostBox pb = (PostBox)msgBoxes[i];
								handles[2+i] = pb.WaitHandle;
							}
						}


						curHandles = handles;
					}


					// Max 64 handles
					if (curHandles.Length > 64)
					{
						// WaitAny accepts at most 64 handles. With 70 boxes the array holds 72
						// handles and is cut to 64, so the last 8 boxes have no handle of their
						// own and are served only when another handle or the timeout wakes the
						// loop.
						WaitHandle[] newHandles = new WaitHandle[64];
						Array.Copy(curHandles, newHandles, 64);
						curHandles = newHandles;
					}

					// Any result other than 0, including a timeout, starts a pass over all boxes.
					int idx = WaitHandle.WaitAny(curHandles, waitTimeOut, false);

					// Make sure the 'signalled' event it released
					waitEvent.Reset();

					// Always default to 10 seconds after first run
					waitTimeOut = 10 * 1000;

					// Each branch sets it again when the next wait should be a back-off wait
					// rather than a wait on the post boxes.
					repeatRun = false;
					
					// Exit thread if the quit handle is signalled
					if (idx == 0)
					{
						break;
					}

					// Initialize reading of boxes
					StartReadingPostboxes(msgBoxes);

					if (SelfRouteId.Equals(routeId))
					{
						// Self route id: In-message, and just use the next
						// postbox, regardless of the destination. This is
						// done to make sure we ALWAYS get the
						// postbox ASAP.
						shouldInformOfAvailabilityChanges = false;
						// No remote side exists in this mode, so the state stays Unknown and
						// notifications are treated as received to avoid any polling.
						SetConnectionState(ConnectionState.Unknown);
						availabilityInfoValid = false;
						amGettingNetworkAvailabilityNotifications = true;

						// With the pre-decrement, 250 messages are read before the check breaks;
						// the timeout of 0 then makes the next wait return immediately after
						// checking for a new post box list.
						int readMessagesMax = 250;
						while (!base.ShouldQuit)
						{
							if (--readMessagesMax < 0)
							{
								// See if there is a new channel, make sure we don't wait too long
								waitTimeOut = 0;
								break;
							}
							try
							{
								PostBox pb;
								Message message = ReadNext(out pb);

								if (message == null)
								{
									// No messages in all the boxes
									break;
								}

								// Store one message
								try
								{
									// Only a first hop naming this device, compared
									// case-insensitively with the invariant culture, is removed
									// before the message goes to the incoming box.
									ResolveTransit rt = message.To.GetFirst() as ResolveTransit;
									if (rt != null
										&& String.Compare(
										rt.Device, EPOApp.DeviceName, true, CultureInfo.InvariantCulture
										) == 0)
									{
										// Remove device already resolved
										message.To.RemoveAt(0);
									}
									manager.PostBoxManager.InPostBox.Store(message);
								}catch (Exception e)
								{
									// A store failure is reported per message; the message has
									// already been extracted and is not put back.
									PostBoxManager.ReportException(e, message);
								}
							}catch(Exception e)
							{
								EPOApp.LogE("Error fetching message(s) from postbox: {0}", e);
							}
						}
					}
					else if (EverybodyRouteId.Equals(routeId))
					{
						// Everybody route id: In-message, and branch it for 
						// each known device from the network manager
						shouldInformOfAvailabilityChanges = false;
						SetConnectionState(ConnectionState.Unknown);
						availabilityInfoValid = false;
						amGettingNetworkAvailabilityNotifications = true;

						int readMessagesMax = 250;

						// Fetched once per pass; an empty list means each message read is consumed
						// without any copy being stored.
						string[] knownDevices = manager.NetworkManager.GetAllKnownDevices();

						while (!base.ShouldQuit)
						{
							if (--readMessagesMax < 0)
							{
								// See if there is a new channel, make sure we don't wait too long
								waitTimeOut = 0;
								break;
							}
							try
							{
								PostBox pb;
								Message message = ReadNext(out pb);

								if (message == null)
								{
									// No messages in all the boxes
									break;
								}
								// Store one message per device
								try
								{
									foreach (string destDevice in knownDevices)
									{
										// One clone per device: a leading "*" hop is removed and a
										// hop for that device inserted in front. To = [*] with
										// devices A and B gives two copies routed [A] and [B].
										Message msgCloned = message.Clone();
										ResolveTransit rt = msgCloned.To.GetFirst() as ResolveTransit;
										// Remove the wildcard from each copy
										if (rt != null && rt.Device == "*")
										{
											msgCloned.To.RemoveAt(0);
										}
										msgCloned.To.Insert(0, new ResolveTransit(destDevice));
										manager.PostBoxManager.InPostBox.Store(msgCloned);
									}
								}catch (Exception e)
								{
									PostBoxManager.ReportException(e, message);
								}
							}catch(Exception e)
							{
								EPOApp.LogE("Error reading message(s) from postbox: {0}", e);
							}
						}
					}
					else
					{
						// Other: In-message, and talk to the specified route id
						ResolveConnectorInfo info = manager.NetworkManager.GetResolveConnectorInfo(routeId); 

						// Unknown or disabled route: the state becomes Down and the repeat run
						// waits on quit and waitEvent only, so messages stay queued in the boxes.
						if (info == null || !info.RouteEntry.Enabled)
						{
							// Route unknown or disabled: only wait for changes
							SetConnectionState(ConnectionState.Down);
							availabilityInfoValid = false;
							amGettingNetworkAvailabilityNotifications = true;

							repeatRun = true;
							lock (lockObject)
							{
								this.sortString = "";
							}
						}
						else
						{
							lock (lockObject)
							{
								this.sortString = info.DestinationDevice;
							}

							// Get connetionstring, reconnect!
							if (info.ConnectionString != null)
							{
								// A new connection is needed when there is no client, the remote
								// side closed it, or the network manager now gives a different
								// connection string; the old client is closed and the route marked
								// Down first.
								if (client == null || client.CloseDetected || !info.ConnectionString.Equals(connectionString))
								{
									availabilityInfoValid = false;
									CloseClient(ref client);
									SetConnectionState(ConnectionState.Down);
								}

								bool modifyRouteAvailability = false;
								bool routeAvailable = info.Available;

								try
								{
									// Runs when there is no client, when the network manager lists
									// the route as unavailable, or after an error set
									// refreshConnectionString. routeAvailable is preset to false
									// so any exception below leaves it false.
									if (client == null || !info.Available || refreshConnectionString)
									{
										refreshConnectionString = false;
										modifyRouteAvailability = true;
										routeAvailable = false;

										try
										{
											if (client == null)
											{
												// Connect to the other side if not yet connected
												shouldInformOfAvailabilityChanges = true;

												client = ClientProviders.ConnectTo(info.ConnectionString, info.EncryptionKey);
												connectionString	= info.ConnectionString;
												encryptionKey		= info.EncryptionKey;

												try
												{
													// Telling the remote side which device connected is
													// optional; clients that throw
													// NotImplementedException are tolerated.
													ICanInformServer cnsClient = client as ICanInformServer;
													if (cnsClient != null)
													{
														cnsClient.WeAreConnected(EPOApp.DeviceName);
													}
												}
												catch (NotImplementedException)
												{}

												// Tell us about the network manager
												amGettingNetworkAvailabilityNotifications 
													= client.BeginWatchNetworkAvailability(this);
												// Without watch notifications the next step must
												// poll GetInfo at once.
												if (!amGettingNetworkAvailabilityNotifications)
												{
													// force to get availability information, we're not
													// getting notifications
													getInfoAtUtc = DateTime.MinValue;
												}
												
												// Best default guess
												routeAvailable = true;
											}
											else
											{
												// Test the connection if the other server doesn't implement
												// GetInfo
												try
												{
													// Old servers throw NotSupportedException from
													// IsConnected; a successful ListPostBoxes then
													// counts as connected, and a failing one falls into
													// the catch below.
													routeAvailable = client.IsConnected();
												}
												catch (NotSupportedException)
												{
													// It's an old server, fake an IsConnected by
													// calling "ListPostBoxes"
													client.ListPostBoxes();
													routeAvailable = true;
												}
											}
										}
										catch (Exception e)
										{

											// Error level only when the network manager still
											// listed the route as available, so a route already
											// known to be down logs at debug level on every retry.
											LogLevel newLevel;
											if (info.Available)
											{
												newLevel = LogLevel.Error;
											}
											else
											{
												newLevel = LogLevel.Debug;
											}

											EPOApp.Log(
												newLevel,
												"Route is unavailable: {0}",
												e.Message
												);
											lastError = e;

											routeAvailable = false;
										}
										// Publishes unavailability directly and clears
										// modifyRouteAvailability so the finally below does not
										// publish again; continue still runs that finally, then
										// waits 30 s on the back-off handles.
										if (!routeAvailable)
										{
											modifyRouteAvailability = false;
											manager.NetworkManager.SetRouteAvailable(routeId, connectionStatePublishedAtUtc,  routeAvailable);
											SetConnectionState(ConnectionState.Down);
											repeatRun = true;
											waitTimeOut = 30 * 1000;
											continue;
										}
									}

									// Polls GetInfo when the info is not valid, or when
									// notifications are off and getInfoAtUtc is older than two
									// minutes (DateTime.MinValue always counts as older).
									if ((!availabilityInfoValid) || !amGettingNetworkAvailabilityNotifications)
									{
										if (!availabilityInfoValid 
											|| getInfoAtUtc < DateTime.UtcNow.AddMinutes(-2))
										{
											bool invalidInfo = false;
											try
											{
												ServerInfo remoteInfo = client.GetInfo();

												// A missing remote device name is accepted; a
												// different name is treated as a wrong endpoint and
												// leads to a 30 s back-off, other GetInfo errors to
												// 5 s.
												if (remoteInfo.DeviceName != null
													&& String.Compare(remoteInfo.DeviceName, info.DestinationDevice, true, CultureInfo.InvariantCulture) != 0)
												{
													invalidInfo = true;
													throw new ApplicationException(
														String.Format(
														"Route {0}: expected device {1}, but found {2}",
														routeId,
														info.DestinationDevice,
														remoteInfo.DeviceName
														)
														);

												}

												// Get routing information from the client
												ProcessNewAvailabilityInfo(
													remoteInfo.AvailableRoutes,
													remoteInfo.UnavailableRoutes
													);
												// The lists are stored before the info is marked
												// valid and the state set to Up. On the first poll
												// ProcessNewAvailabilityInfo does not inform because
												// the info is still invalid; the move to Up then
												// informs once, with valid lists already in place.
												getInfoAtUtc = DateTime.UtcNow;
												availabilityInfoValid = true;
												SetConnectionState(ConnectionState.Up);
											}
											catch (Exception e)
											{
												LogLevel newLevel;
												if (info.Available)
												{
													newLevel = LogLevel.Error;
												}
												else
												{
													newLevel = LogLevel.Debug;
												}
												EPOApp.Log(
													newLevel,
													"Error while getting info from device {0}: {1}",
													info.DestinationDevice,
													e.Message
													);
												// Closes the client and forces the availability
												// check on the next pass; route availability is not
												// published from this path.
												modifyRouteAvailability = false;
												CloseClient(ref client);
												refreshConnectionString = true;
												if (invalidInfo)
												{
													waitTimeOut = 30 * 1000;
												}
												else
												{
													waitTimeOut = 5 * 1000;
												}
												repeatRun = true;
												continue;
											}
										}
									}

									getInfoAtUtc = DateTime.MinValue;


									// Read messages
									ArrayList	sendM	= null;
									ArrayList	sendMBoxes = null;

									try
									{
										// Pre-decrement in the loop condition means at most 249
										// messages are read in one pass.
										int timesLeft = 250;
										int bytesSent = 0;

										// Pushes this node's own route lists to the remote side
										// when flagged or when two minutes have passed; the time
										// is stamped before the call, so a failing push is not
										// retried on every pass.
										if (shouldInformOfAvailabilityChanges 
											|| lastInformOfAvailabilityChangesUtc.AddMinutes(2.0) < DateTime.UtcNow)
										{
											shouldInformOfAvailabilityChanges = false;
											try
											{
												lastInformOfAvailabilityChangesUtc = DateTime.UtcNow;
												ICanInformServer cnsClient = client as ICanInformServer;
												if (cnsClient != null && cnsClient.Supported)
												{
													PostBoxManager pbm = manager.PostBoxManager;
													if (pbm != null)
													{
														ServerInfo serverInfo = pbm.GetInfo();
														if(serverInfo != null)
														{
															ServerRouteInfo[] available = serverInfo.AvailableRoutes;
															ServerRouteInfo[] unavailable = serverInfo.UnavailableRoutes;

															// The remote side must see this route as available:
															// a missing list becomes just this route, and an
															// existing list without it gets it inserted at the
															// front.
															if (available == null)
															{
																available = new ServerRouteInfo[]{
																	new ServerRouteInfo(routeId, connectionStatePublishedAtUtc),
																				 };
															}
															else
															{
																if (!Helper.ContainsServerRouteInfo(available, routeId))
																{
																	ServerRouteInfo[] tmp = new ServerRouteInfo[available.Length+1];
																	available.CopyTo(tmp, 1);
																	tmp[0] = new ServerRouteInfo(routeId, connectionStatePublishedAtUtc);
																	available = tmp;
																}
															}
														
															if (unavailable != null)
															{
																// If the route is not available, it can't be unavailable
																if (Helper.ContainsServerRouteInfo(available, routeId))
																{
																	// This route is already in the available list, so
																	// any entry for it is removed from the unavailable
																	// list before both are sent.
																	ArrayList unavailableList = new ArrayList(unavailable);
																	int i = Helper.IndexOfServerRouteInfo(unavailableList, routeId); if (i >= 0) unavailableList.RemoveAt(i);
																	unavailable = (ServerRouteInfo[])unavailableList.ToArray(typeof(ServerRouteInfo));
																}
															}

															cnsClient.UpdateRouteInformation(available, unavailable);
														}
													}
												}
											}
											catch (NotSupportedException)
											{}
											catch (NotImplementedException)
											{}
										}


										while (--timesLeft > 0)
										{
											PostBox pb;
											Message m = ReadNext(out pb);
											if (m == null) 
											{
												// No more messages in 'all' the
												// boxes
												break;
											}
											// The batch lists are created lazily; if sendM is
											// still null after the loop, no message was read this
											// pass.
											if (sendM == null)
											{
												bytesSent = 0;
												sendM = new ArrayList(); // of messages
												sendMBoxes = new ArrayList(); // of postboxes
											}
											bytesSent += m.MessageAsString.Length;
											
											sendM.Add(m);
											sendMBoxes.Add(pb);

											// Max 10 messages
											// Max 1MB bytes per batch
											if (sendM.Count > 10 || bytesSent >= 1024*1024)
											{
												// A batch goes out once it holds 11 messages or its
												// string lengths reach 1,048,576 characters; after a
												// successful send the lists are cleared and
												// refilled.
												SendBatch(client, sendM, sendMBoxes);

												sendM.Clear();
												sendMBoxes.Clear();
												bytesSent = 0;
											}
										}

										// Send the last bit (> none < 10 messages
										// Or if we had no outstanding at all because
										// "timesleft" is 0
										if (sendM == null)
										{
											// An idle pass doubles as a connection probe: a lost
											// connection closes the client and retries after 5 s,
											// a live one waits up to 20 s.
											bool clientConnected;
											try
											{
												try
												{
													clientConnected = client.IsConnected();
												}
												catch (NotSupportedException)
												{
													client.ListPostBoxes();
													clientConnected = true;
												}
											}
											catch (Exception e)
											{
												clientConnected = false;
												EPOApp.LogD(
													"Error querying for connectionstate of {0}: {1}",
													info.ConnectionString,
													e);
											}

											if (!clientConnected)
											{
												// Apparently, the connection is lost - force a
												// reconnect after NEXT retrying to get messages
												SetConnectionState(ConnectionState.Down);
												CloseClient(ref client);
												refreshConnectionString = true;
												waitTimeOut = 5 * 1000;
												repeatRun = true;
											}
											else
											{
												waitTimeOut = 20 * 1000;
											}
										}
										else if (sendM.Count > 0)
										{
											// Sends the remainder smaller than a full batch.
											SendBatch(client, sendM, sendMBoxes);

											sendM.Clear();
											sendMBoxes.Clear();
										}
										lastError = null;
									}
									catch (Exception e)
									{
										// Same level choice as above: an error only when the route
										// was listed as available.
										LogLevel newLevel;
										if (info.Available)
										{
											newLevel = LogLevel.Error;
										}
										else
										{
											newLevel = LogLevel.Debug;
										}
										EPOApp.Log(
											newLevel,
											"Error while sending messages to device {0}: {1}",
											info.DestinationDevice,
											e.Message
											);

										// Any send failure marks the route Down, drops the client
										// and retries in 5 s with a full availability check.
										modifyRouteAvailability = false;
										SetConnectionState(ConnectionState.Down);
										CloseClient(ref client);
										lastError = e;
										refreshConnectionString = true;
										waitTimeOut = 5 * 1000;
										repeatRun = true;
									}
									finally
									{
										// Do some extra to avoid losing messages
										// Restore messages back before exiting the function
										if (sendM != null)
										{
											// Anything still in sendM was read but not confirmed
											// sent (for instance an exception before SendBatch
											// ran), so it is stored back into its own box; lists
											// emptied by a successful send or by SendBatch's own
											// recovery restore nothing.
											bool error = false;
											for (int i=0; i<sendM.Count; i++)
											{
												Message m = (Message)sendM[i];
												PostBox pb = (PostBox)sendMBoxes[i];

												if (m != null)
												{
													try
													{
														pb.DirectStore(m);
													}
													catch(Exception e)
													{
														if (error)
														{
															EPOApp.LogD("Error putting messages back after error: {0}", e);
														}
														else
														{
															EPOApp.LogE("Error putting messages back after error: {0}", e.Message);
															error = true;
														}
													}
												}
											}
											sendM.Clear();
											sendMBoxes.Clear();
										}
									}
								}
								finally
								{
									// Availability found by the check above is published only when
									// it differs from what the network manager already holds.
									if (modifyRouteAvailability)
									{
										if (info.Available != routeAvailable)
										{
											manager.NetworkManager.SetRouteAvailable(routeId, connectionStatePublishedAtUtc,  routeAvailable);
										}
									}
								}
							}
							else
							{
								// This is an in-message coming from here
								shouldInformOfAvailabilityChanges = false;
								// No connection string means messages are routed locally: any
								// client is closed, the route counts as Up and is marked
								// available.
								SetConnectionState(ConnectionState.Up);

								CloseClient(ref client);
								amGettingNetworkAvailabilityNotifications = true;
								refreshConnectionString = true;
								if (!info.Available)
								{
									manager.NetworkManager.SetRouteAvailable(routeId, connectionStatePublishedAtUtc, true);
								}
															
								// Without a transit there is nothing to prefix; the repeat run
								// waits on quit and waitEvent without reading the boxes.
								if (info.RouteEntry.Transit == null)
								{
									repeatRun = true;
									continue;
								}

								lastError = null;
								int readMessagesMax = 250;
								while (!base.ShouldQuit)
								{
									// After 250 messages the repeat run with timeout 0 returns
									// immediately, so a new post box list is checked without
									// delay.
									if (--readMessagesMax < 0)
									{
										// Repeat run asap!
										repeatRun = true;
										waitTimeOut = 0;
										break;
									}
									PostBox pb;
									Message message = ReadNext(out pb);

									if (message == null)
									{
										// No messages in all the boxes
										break;
									}
									// Store one message
									try
									{
										// The route's transit becomes the first hop; a store
										// failure is reported and the message is not put back.
										message.To.Insert(0, info.RouteEntry.Transit);
										manager.PostBoxManager.InPostBox.Store(message);
									}
									catch (Exception e)
									{
										lastError = e;
										PostBoxManager.ReportException(e, message);
									}
								}
							}
						}
					}
				}

				#endregion
			}
			finally
			{
				// Close connection and shut this thing down...
				CloseClient(ref client);

				// Closed and nulled under lockObject; Signal works on its own copy and swallows
				// errors from a closed event.
				lock (lockObject)
				{
					if (waitEvent != null)
					{
						waitEvent.Close();
						waitEvent = null;
					}
				}
			}
			return null;
		}

		#endregion

		#region Debugging

		/// <summary>
		/// Updated in ReadNext under lockObject; the SinceReset values and processRunTime are reset
		/// by OutputDebugInfo at the transfer-speed level.
		/// </summary>
		long processedCount = 0;
		long processedCountSinceReset = 0;
		long processedCharsCount = 0;
		long processedCharsCountSinceReset = 0;
		readonly Stopwatch processRunTime = new Stopwatch();
		/// <summary>
		/// Last failure shown by the debug output; cleared after a pass without errors.
		/// </summary>
		Exception lastError = null;

		/// <summary>
		/// Prints one block per remote or local route, skipping the two fixed route ids; gray names
		/// mean the connector has post boxes, dark gray means none.
		/// </summary>
		public void OutputDebugInfo(int level)
		{
			if (EverybodyRouteId.Equals(routeId))
				return;
			if (SelfRouteId.Equals(routeId))
				return;

			ArrayList msgBoxes;

			lock (lockObject)
			{
				msgBoxes = postBoxes;
			}

			ConsoleColor nameColor;

			if (msgBoxes.Count > 0)
			{
				nameColor = ConsoleColor.Gray;
			}
			else
			{
				nameColor = ConsoleColor.DarkGray;
			}

			using (new UsingForeColor(nameColor))
			{
				// Get connection string to other device
				ResolveConnectorInfo info = manager.NetworkManager.GetResolveConnectorInfo(routeId);

				// Without route info only the id and a NO ROUTE mark are printed, and the detailed
				// lines after the post box list are skipped.
				if (info == null || info.RouteEntry == null)
				{
					Output.Write("   {0} : {1}", "<unknown>", routeId);
					using (new UsingForeColor(ConsoleColor.Red))
					{
						Output.Write("  [NO ROUTE]");
					}
					Output.WriteLine();
				}
				else
				{
					Output.Write("   {0} : {1}", info.DestinationDevice, routeId);

					if (info.RouteEntry.Enabled == false
						|| info.Available == false)
					{
						using (new UsingForeColor(ConsoleColor.Red))
						{
							if (!info.RouteEntry.Enabled)
							{
								Output.Write("  [DISABLED]");
							}
							if (!info.Available)
							{
								Output.Write("  [UNAVAILABLE]");
							}
						}
					}
					Output.WriteLine();
				}

				foreach (PostBox pb in msgBoxes)
				{
					int msgCount = pb.Count;

					// Boxes holding messages are printed in white so queued traffic stands out.
					if (msgCount == 0)
					{
						Output.WriteLine(String.Format(CultureInfo.InvariantCulture, "      {0}  ({1})", pb.Name, msgCount));
					}
					else
					{
						using (new UsingForeColor(ConsoleColor.White))
						{
							Output.WriteLine(String.Format(CultureInfo.InvariantCulture, "      {0}  ({1})", pb.Name, msgCount));
						}
					}
				}

				if (info == null || info.RouteEntry == null) 
					return;

				// Stays empty for local routes with no connection string; otherwise labels the key
				// as default, unencrypted or custom.
				string encryption = "";
				if (info.ConnectionString != null)
				{
					if (EPO.Framework.Messaging.Encryption.Configuration.IsDefaultEncryptionKey(info.EncryptionKey))
					{
						encryption = " (default encryption settings) ";
					}
					else if (EPO.Framework.Messaging.Encryption.Configuration.IsUnEncryptedKey(info.EncryptionKey))
					{
						encryption = " (non-encrypted) ";
					}
					else
					{
						// Did not match either default or 'no-encryption'
						encryption = " (encrypted with non-default key)";
					}
				}
				// The transit line is colored by connection state: green for Up, red for Down,
				// default for Unknown.
				switch (connectionState)
				{
					case ConnectionState.Up:
						using (new UsingForeColor(ConsoleColor.Green))
						{
							Output.Write("      -> {0}", info.RouteEntry.Transit);
						}
						break;

					case ConnectionState.Down:
						using (new UsingForeColor(ConsoleColor.Red))
						{
							Output.Write("      -> {0}", info.RouteEntry.Transit);
						}
						break;

					case ConnectionState.Unknown:
					default:
						Output.Write("      -> {0}", info.RouteEntry.Transit);
						break;
				}
				Output.WriteLine(encryption);

				Exception err = lastError;
				if (err != null)
				{
					using (new UsingForeColor(ConsoleColor.Red))
					{
						Output.WriteLine("      [Error: {0}]", err.Message);
					}
				}

				switch (level)
				{
					case DebugLevel.TransferSpeed:
						long messagesSinceReset, messagesTotal, charsTotal, charsSinceReset;
						double seconds;
						lock (lockObject)
						{
							messagesTotal	= processedCount;
							charsTotal	= processedCharsCount;
							messagesSinceReset	= processedCountSinceReset;
							charsSinceReset	= processedCharsCountSinceReset;
							seconds	= processRunTime.Elapsed.TotalSeconds;

							// Counters and the timer are reset only when messages arrived, so idle
							// time keeps accumulating and the idle message reports the full quiet
							// period.
							if (messagesSinceReset != 0)
							{
								processedCountSinceReset = 0;
								processedCharsCountSinceReset = 0;
								processRunTime.Stop();
								processRunTime.Start();
							}
							// Over 60 s is shown in whole seconds, over 10 s with one decimal:
							// 73.6 becomes 73 and 12.37 becomes 12.3.
							if (seconds > 60) seconds = (int)seconds;
							else if (seconds > 10) seconds = (int)(seconds*10)/10d;
						}

						if (messagesSinceReset == 0)
						{
							Output.WriteLine(String.Format(CultureInfo.InvariantCulture, "      Processed total: {0} ({1} characters), idle over last {2} second(s)",
								messagesTotal, charsTotal, seconds)
								);
						}
						else
						{
							using (new UsingForeColor(ConsoleColor.Yellow))
							{
								Output.WriteLine(String.Format(CultureInfo.InvariantCulture, "      Processed total: {0} ({1} characters), averages over the last {2} second(s):",
									messagesTotal, charsTotal, seconds)
									);
								// Rates are truncated to two decimals: 250 messages over 12.3 s
								// gives 20.325, printed as 20.32.
								Output.WriteLine(String.Format(CultureInfo.InvariantCulture, "         Messages   {0} -> {1} /sec", messagesSinceReset, (int)(100 * messagesSinceReset/seconds)/100d));
								Output.WriteLine(String.Format(CultureInfo.InvariantCulture, "         Characters {0} -> {1} /sec", charsSinceReset, (int)(100 * charsSinceReset/seconds)/100d));
							}
						}
						break;
					case DebugLevel.Availability:
						lock (availabilityLock)
						{
							// Reads the availability fields under their lock so the printed lists
							// match the printed state.
							Output.WriteLine("      GettingNotifications: {0}", amGettingNetworkAvailabilityNotifications);
							Output.WriteLine("      Isvalid:              {0}", availabilityInfoValid);

							Output.WriteLine("      Connection:           {0}", connectionState);
							switch (connectionState)
							{
								case ConnectionState.Up:
									using (new UsingForeColor(ConsoleColor.Green))
									{
										Output.WriteLine("        {0} available", routeId);
										if (availableRoutes != null
											&& availabilityInfoValid)
										{
											foreach (ServerRouteInfo ri in availableRoutes)
											{
												Output.WriteLine("        {0} available", ri.ToString());
											}
										}
									}
									if (unavailableRoutes != null
										&& availabilityInfoValid)
									{
										using (new UsingForeColor(ConsoleColor.Red))
										{
											foreach (ServerRouteInfo ri in unavailableRoutes)
											{
												Output.WriteLine("        {0} unavailable", ri.ToString());
											}
										}
									}
									break;
								case ConnectionState.Down:
									using (new UsingForeColor(ConsoleColor.Red))
									{
										Output.WriteLine("        {0} unavailable", routeId);
									}
									break;
							}
						}
						break;
				}
			}
		}

		#endregion

		#region IComparable Members

		/// <summary>
		/// Orders connectors by destination device name, case-insensitively via invariant upper
		/// case, with null treated as empty; ties fall back to the route id. Each sortString is
		/// read under its own lock and the two locks are never held together. The argument must be
		/// a ResolveConnector, otherwise the cast throws.
		/// </summary>
		public int CompareTo(object obj)
		{
			ResolveConnector rc = (ResolveConnector)obj;

			string sortRef;
			
			lock (lockObject)
			{
				sortRef = sortString;
			}

			string sortThat;

			lock (rc.lockObject)
			{
				sortThat = rc.sortString;
			}

			if (sortRef == null) sortRef = "";
			if (sortThat == null) sortThat = "";
			sortRef = sortRef.ToUpper(CultureInfo.InvariantCulture);
			sortThat = sortThat.ToUpper(CultureInfo.InvariantCulture);

			int result = sortRef.CompareTo(sortThat);

			if (result == 0)
			{
				result = routeId.CompareTo(rc.routeId);
			}

			return result;
		}

		#endregion
	}
}
