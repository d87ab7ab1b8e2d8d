/*
 * Accepts TCP connections on one configured address and port and serves each connection on its own
 * thread. The first byte the client sends selects a line-based text protocol or a negotiated
 * binary protocol. The port is announced through LocatorPublisher under "bin", and also under
 * "utf8" and "ascii" only when no encryptor is configured for the key, which matches the text
 * modes refusing encryption. A shared ManualResetEvent, set by Dispose, stops the accept loop and
 * is handed to every client so their loops stop too. All live connections are kept in one static
 * list used for debug output, availability reports and command handler lookup.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using EPO.Framework;
using EPO.Framework.Console;
using EPO.Framework.Extensions;
using EPO.Framework.Log;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Encryption;
using EPO.Framework.Messaging.Commands;


namespace RalviVio
{
	public class TcpListener : IDisposable
	{
		#region Static methods

		/// <summary>
		/// These static helpers forward to ClientThread, whose connection list is static and
		/// therefore shared by every listener in the process.
		/// </summary>
		public static void OutputAllDebugInfo(int level)
		{
			ClientThread.OutputAllDebugInfo(level);
		}
		public static void BuildAvailabilityReport(NetworkAvailabilityBuilder builder)
		{
			ClientThread.BuildAvailabilityReport(builder);
		}
		public static System.Collections.ICollection GetAllCommandHandlers()
		{
			return ClientThread.GetAllCommandHandlers();
		}
		#endregion

		#region Constructor/destructor/dispose
		/// <summary>
		/// The socket listener starts before the thread. If the thread cannot be started, the event
		/// is set and the listener stopped before the exception is rethrown, so the port does not
		/// stay open.
		/// </summary>
		public TcpListener(PostBoxManager postBoxManager, ListenOn listenOn)
		{
			this.listenOn = listenOn;
			this.postBoxManager = postBoxManager;
			listener = new System.Net.Sockets.TcpListener(listenOn.IPAddress, listenOn.Port);
			listener.Start();
			try
			{
				Thread th = new Thread(new ThreadStart(Run));
				th.Name = "TcpListener thread";
				th.IsBackground = true;
				th.Start();
			}
			catch
			{
				terminateEvent.Set();
				listener.Stop();
				throw;
			}
		}
		~TcpListener()
		{
			Dispose(false);
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this); // otherwise you get a performance penalty		
		}
		/// <summary>
		/// Only explicit disposal does any work. The event is set before Stop, so the accept
		/// failure that Stop causes is recognised as shutdown and not logged. Errors during
		/// stopping are ignored.
		/// </summary>
		protected virtual void Dispose(bool disposed)
		{
			if (disposed)
			{
				try
				{
					terminateEvent.Set();
					if (listener != null)
						listener.Stop();
				}
				catch
				{
				}
			}
		}
		#endregion

		#region Other local member functions & functions implementing interface
		/// <summary>
		/// Publishes the port, then accepts sockets until the event is set. Each accepted socket
		/// gets its own ClientThread that shares the key and the event. The finally block
		/// unpublishes only what was actually published.
		/// </summary>
		private void Run()
		{
			try
			{
				// The published name is the port written as invariant-culture digits, so port 9000
				// becomes "9000".
				string bonjourName = this.listenOn.Port.ToString(CultureInfo.InvariantCulture);
				LocatorPublisher.Publish(this.listenOn.EncryptionKeyAsBytes, "bin", bonjourName);
				bool publishedUTF8 = false;
				bool publishedASCII = false;
				if (Configuration.GetEncryptor(this.listenOn.EncryptionKeyAsBytes, null) == null)
				{
					LocatorPublisher.Publish(this.listenOn.EncryptionKeyAsBytes, "utf8", bonjourName);
					publishedUTF8 = true;
					LocatorPublisher.Publish(this.listenOn.EncryptionKeyAsBytes, "ascii", bonjourName);
					publishedASCII = true;
				}
				try
				{
					while (true)
					{
						// The event is polled before each accept. AcceptSocket blocks, so a
						// shutdown during the wait is noticed when Stop makes it throw.
						if (terminateEvent.WaitOne(0, false))
							break;
						try
						{
							Socket socket = listener.AcceptSocket();
							ClientThread thr = new ClientThread(postBoxManager, socket, this.listenOn.EncryptionKeyAsBytes, terminateEvent);
							thr.Start();
						}
						catch (System.Threading.ThreadInterruptedException)
						{
							throw;
						}
						catch (System.Threading.ThreadAbortException)
						{
							throw;
						}
						catch (Exception ex)
						{
							if (!terminateEvent.WaitOne(0, false))
								EPOApp.LogE("Accepting a connection on port {0} failed: {1}", this.listenOn.Port, ex.Message);
						}
					}
				}
				finally
				{
					LocatorPublisher.UnPublish(this.listenOn.EncryptionKeyAsBytes, "bin", bonjourName);
					if (publishedUTF8)
						LocatorPublisher.UnPublish(this.listenOn.EncryptionKeyAsBytes, "utf8", bonjourName);
					if (publishedASCII)
						LocatorPublisher.UnPublish(this.listenOn.EncryptionKeyAsBytes, "ascii", bonjourName);
				}
			}
			catch (Exception ex)
			{
				if (!terminateEvent.WaitOne(0, false))
					EPOApp.LogE("Listening on port {0} failed: {1}", this.listenOn.Port, ex.Message);
			}
		}
		#endregion

		#region Nested class: ClientThread
		/// <summary>
		/// Serves one accepted socket. Run performs the handshake, hands the stream to a text or
		/// binary client, and keeps a DebugInfo entry in allClients for as long as the connection
		/// lives.
		/// </summary>
		protected class ClientThread
		{
			public ClientThread(PostBoxManager postBoxManager, Socket socket, byte[] encryptionKey, WaitHandle terminateEvent)
			{
				this.postBoxManager = postBoxManager;
				this.socket = socket;
				this.encryptionKey = encryptionKey;
				this.terminateEvent = terminateEvent;
			}
			public void Start()
			{
				Thread th = new Thread(new ThreadStart(Run));
				th.Name = "Tcp Client thread";
				th.Start();
			}
			#region Static semi-global methods
			public static void OutputAllDebugInfo(int level)
			{
				// The list is copied under the lock, so writing the output happens without holding
				// the lock.
				ArrayList allClientsCpy;
				lock (allClients)
				{
					allClientsCpy = (ArrayList)allClients.Clone();
				}

				Output.WriteLine("Incoming connections:");
				if (allClientsCpy.Count == 0)
				{
					using (new UsingForeColor(ConsoleColor.DarkGray))
						Output.WriteLine("   (no connections)");
				}
				else
				{
					foreach (IDebugInfoWriter o in allClientsCpy)
						o.OutputDebugInfo(level);
				}
			}
			public static void BuildAvailabilityReport(NetworkAvailabilityBuilder builder)
			{
				ArrayList allClientsCpy;
				lock (allClients)
				{
					allClientsCpy = (ArrayList)allClients.Clone();
				}

				// Entries still handshaking or running in text mode have no binary client and are
				// skipped.
				foreach (DebugInfo debugInfo in allClientsCpy)
				{
					BinaryBasedClient client = debugInfo.BinaryClient;
					if (client != null)
						client.BuildAvailability(builder);
				}
			}
			public static System.Collections.ICollection GetAllCommandHandlers()
			{
				// Iterates under the lock. The list is created only once a handler is found; if
				// there are none, the shared empty array is returned.
				System.Collections.ArrayList list = null;
				lock (allClients)
				{
					foreach (DebugInfo debugInfo in allClients)
					{
						IExtensionCommandHandler h = debugInfo.BinaryClient;
						if (h != null)
						{
							if (list == null)
								list = new ArrayList();
							list.Add(h);
						}
					}
				}

				if (list == null)
					return emptyCollection;

				return list;
			}
			#endregion

			#region Other local member functions
			/// <summary>
			/// Any failure here just ends the connection: the outer catch swallows every exception,
			/// the socket is closed in finally, and the DebugInfo entry is removed once the stream
			/// is finished.
			/// </summary>
			void Run()
			{
				try
				{
					socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, 1);
					DebugInfo debugInfo = new DebugInfo("(unknown connection)");
					lock (allClients)
					{
						allClients.Add(debugInfo);
					}

					try
					{
						using (NetworkStream netStream = new NetworkStream(socket, true))
						{
							// For IDebugInfoWriter stuff:
							debugInfo.State = "handshaking";

							byte[] a = new byte[1];
							// If the stream ends before the first byte arrives, the connection
							// closes silently.
							if (netStream.Read(a, 0, a.Length) != a.Length)
							{
								return;
							}

							// "Identify" this connection for debugging purposes.
							IPEndPoint socketRemote = null;
							IPEndPoint socketLocal = null;
							try
							{
								socketRemote = socket.RemoteEndPoint as IPEndPoint;
							}
							catch
							{
							}
							try
							{
								socketLocal = socket.LocalEndPoint as IPEndPoint;
							}
							catch
							{
							}
							if (socketRemote != null)
							{
								if (socketLocal != null)
									debugInfo.Identity = String.Format(CultureInfo.InvariantCulture, "{0}:{1} -> {2}:{3}", socketRemote.Address, socketRemote.Port, socketLocal.Address, socketLocal.Port);
								else
									debugInfo.Identity = String.Format(CultureInfo.InvariantCulture, "{0}:{1}", socketRemote.Address, socketRemote.Port);
							}

							// A null algorithm means no encryption is configured for this
							// listener's key; the text modes accept only that case.
							SymmetricAlgorithm symetricAlgorithm = EPO.Framework.Messaging.Encryption.Configuration.GetEncryptor(this.encryptionKey, null);
							// First byte 33 selects UTF-8 text, 42 selects ASCII text and 98
							// selects the binary protocol. Any other value falls through, and the
							// connection closes.
							if (a[0] == 33)
							{
								if (symetricAlgorithm == null)
								{
									// Text traffic runs through SimpleEncryptStream with a fixed
									// key rather than through the configured algorithm.
									Stream wrappedNetStream = new SimpleEncryptStream(netStream, "SIMPLE_ENCRYPTION_KEY");
									TextBasedClient onStoredHandler = new TextBasedClient(terminateEvent, this.postBoxManager);
									debugInfo.RealOutput = onStoredHandler;
									try
									{
										debugInfo.State = "Connected UTF8";
										onStoredHandler.Run(wrappedNetStream, Encoding.UTF8);
									}
									finally
									{
										debugInfo.State = "Closing";
										debugInfo.RealOutput = null;
									}
								}
								else
								{
									// When encryption is configured, the text client is never
									// started and the connection closes after this state is set.
									debugInfo.State = "UTF8 does not support encryption";
								}
							}
							else if (a[0] == 42)
							{
								if (symetricAlgorithm == null)
								{
									Stream wrappedNetStream = new SimpleEncryptStream(netStream, "SIMPLE_ENCRYPTION_KEY");
									TextBasedClient onStoredHandler = new TextBasedClient(terminateEvent, this.postBoxManager);
									debugInfo.RealOutput = onStoredHandler;
									try
									{
										debugInfo.State = "Connected ASCII";
										onStoredHandler.Run(wrappedNetStream, Encoding.ASCII);
									}
									finally
									{
										debugInfo.State = "Closing";
										debugInfo.RealOutput = null;
									}
								}
								else
								{
									debugInfo.State = "ASCII does not support encryption";
								}
							}
							else if (a[0] == 98)
							{
								debugInfo.State = "handshaking binary";

								// Get protocol version list. Normally we only get one,
								//   however, we support getting more than that to enable
								//   backward compatibility; the higher the version number
								//   the higher the number is. At one point in the future
								//   we might support handling multiple clients within
								//   a connection (for example because of using resolve
								//   and setPostBox semantics, but that isn't supported yet.
								ArrayList arrProtocolVersionsClient = new ArrayList();
								// The client sends version bytes terminated by 0. Each new
								// non-zero version is answered with the same byte if supported, or
								// otherwise with the last entry of the supported list. A repeated
								// version gets no answer and marks failure. Agreement holds only
								// if the last version before the 0 was accepted: the sequence 3,
								// 9, 0 fails when 9 is unsupported, even if 3 was supported.
								bool protocolVersionAgreed = false;
								byte protocolVersionToUse = 0;

								byte[] supportedProtocolVersions;
								if (symetricAlgorithm == null)
									supportedProtocolVersions = BinaryBasedClient.SupportedNonEncryptedProtocolVersions;
								else
									supportedProtocolVersions = BinaryBasedClient.SupportedEncryptedProtocolVersions;

								while (true)
								{
									if (netStream.Read(a, 0, a.Length) != a.Length)
									{
										return;
									}
									byte protocolVersion = a[0];
									if (protocolVersion == 0)
									{
										if (protocolVersionAgreed && protocolVersionToUse != 0)
										{
											break;
										}

										protocolVersionAgreed = false;
										break;
									}

									protocolVersionToUse = protocolVersion;

									if (arrProtocolVersionsClient.Contains(protocolVersion))
									{
										// Double specified protocol version; bad protocol?
										protocolVersionAgreed = false;
									}
									else
									{
										arrProtocolVersionsClient.Add(protocolVersion);

										// We only handle this if..
										protocolVersionAgreed = (Array.IndexOf(supportedProtocolVersions, protocolVersion) >= 0);
										
										if (protocolVersionAgreed)
										{
											// Yup, we understand what you are saying...
											netStream.WriteByte(protocolVersion);
											netStream.Flush();
										}
										else
										{
											// We understand you are babbling there, all right.
											// But we can't speak that.
											netStream.WriteByte(supportedProtocolVersions[supportedProtocolVersions.Length-1]);
											netStream.Flush();
										}
									}
								}
								if (!protocolVersionAgreed)
								{
									debugInfo.State = "handshaking FAILED";
									return;
								}
								Stream wrappedNetStream = netStream;
								// Versions 1 to 5 without a configured algorithm use
								// SimpleEncryptStream. Other versions, and any version when an
								// algorithm is configured, use the raw network stream.
								switch (protocolVersionToUse)
								{
									case 1:
									case 2:
									case 3:
									case 4:
									case 5:
										if (symetricAlgorithm == null)
											wrappedNetStream = new SimpleEncryptStream(netStream, "SIMPLE_ENCRYPTION_KEY");
										break;
									default:
										break;
								}

								if (protocolVersionToUse >= 5)
								{
									// Number 5 introduced a bool which implies
									// we need to make sure both the client and this
									// library agree if whether encryption should be
									// used or not.
									bool encryptionRequestedByClient = (wrappedNetStream.ReadByte() != 0);

									bool useEncryption = symetricAlgorithm != null;

									// A mismatch in the encryption flag closes the connection
									// without any reply.
									if (encryptionRequestedByClient != useEncryption)
									{
										/*
										 * Oops; we just noticed we are using different settings.
										 */
										return;
									}
								}

								// With encryption configured, the algorithm's IV is written on the
								// raw stream before the binary client starts.
								if (symetricAlgorithm != null)
								{
									wrappedNetStream.Write(symetricAlgorithm.IV, 0, symetricAlgorithm.IV.Length);
								}

								// The binary client is registered on the DebugInfo so availability
								// reports and command handler lookups can reach it. It is cleared
								// again in finally, before the entry is removed.
								BinaryBasedClient onStoredHandler = new BinaryBasedClient(terminateEvent, symetricAlgorithm, this.postBoxManager);
								debugInfo.RealOutput = onStoredHandler;
								debugInfo.BinaryClient = onStoredHandler;
								try
								{
									debugInfo.State = "Connected binary";
									onStoredHandler.Run(wrappedNetStream, socketRemote, socketLocal, protocolVersionToUse);
								}
								finally
								{
									debugInfo.State = "Closing";
									debugInfo.BinaryClient = null;
									debugInfo.RealOutput = null;
								}
							}
						}
					}
					finally
					{
						lock (allClients)
						{
							allClients.Remove(debugInfo);
						}
					}
				}
				catch
				{
				}
				finally
				{
					socket.Close();
				}
			}
			#endregion
			#region Local fields
			static readonly ArrayList allClients = new ArrayList();
			#region Local class: DebugInfo
			/// <summary>
			/// A per-connection record shown in debug output. Each property locks on the instance
			/// because the client thread writes it while other threads read it.
			/// </summary>
			class DebugInfo : IDebugInfoWriter
			{
				public DebugInfo(string identity)
				{
					this.identity = identity;
				}
				string identity;
				public string Identity
				{
					get { lock (this) { return identity; } }
					set { lock (this) { identity = value; } }
				}

				string state = null;
				public string State
				{
					get { lock (this) { return state; } }
					set { lock (this) { state = value; } }
				}

				BinaryBasedClient binaryClient = null;
				public BinaryBasedClient BinaryClient
				{
					get { lock (this) { return binaryClient; } }
					set { lock (this) { binaryClient = value; } }
				}

				IDebugInfoWriter realOutput = null;
				public IDebugInfoWriter RealOutput
				{
					get { lock (this) { return realOutput; } }
					set { lock (this) { realOutput = value; } }
				}

				/// <summary>
				/// Writes the identity and state without ending the line. The active client then
				/// completes the line, or the line is ended here when no client is attached.
				/// </summary>
				public void OutputDebugInfo(int level)
				{
					string loc_state = State;
					if (loc_state == null)
						Output.Write("   {0}", identity);
					else
						Output.Write("   {0} [{1}]", identity, loc_state);

					IDebugInfoWriter loc_realOutput = RealOutput;
					if (loc_realOutput != null)
						loc_realOutput.OutputDebugInfo(level);
					else
						Output.WriteLine();
				}
			}
			#endregion
			/// <summary>
			/// Shared result returned by GetAllCommandHandlers when no binary client exists.
			/// </summary>
			static System.Collections.ICollection emptyCollection = new object[0];
			#endregion
			
			PostBoxManager postBoxManager;
			Socket socket;
			WaitHandle terminateEvent;
			byte[] encryptionKey;
		}
		#endregion
		/// <summary>
		/// Set once by Dispose and never reset. It ends the accept loop and, because it is passed
		/// to each ClientThread, the client loops as well.
		/// </summary>
		ManualResetEvent terminateEvent = new ManualResetEvent(false);

		PostBoxManager postBoxManager;
		ListenOn listenOn;
		System.Net.Sockets.TcpListener listener;
	}
}
