using System;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Messaging.Encryption;
using EPO.Framework.Threading;

namespace EPO.Framework.Messaging
{
	public interface IPostBoxMonitorMessageHandler
	{
		void ReceivedMessage (PostBoxMonitor monitor, string sourcePostBox, Message message);

		/// <summary>True: put the message back and try again later. False: it goes to the error post box
		/// (as storedErrorMessage if that is set, else as it is).</summary>
		bool ShouldRetryMessageOnError (PostBoxMonitor monitor, string sourcePostBox, ref Message message, out Message storedErrorMessage, ref bool waitWhileFurtherReading, Exception ex);
	}

	/// <summary>
	/// Reads a post box through the local client (ClientProviders.ConnectTo(null, default key)) and hands each
	/// message to the handler; looks again every half second while the box is empty.
	/// </summary>
	public class PostBoxMonitor : BackgroundJob
	{
		private string postBox;
		private string errorPostBox;
		private IPostBoxMonitorMessageHandler handler;

		public void Setup (string postBox, string errorPostBox, IPostBoxMonitorMessageHandler handler)
		{
			this.postBox = postBox;
			this.errorPostBox = errorPostBox;
			this.handler = handler;
		}

		protected override object Run ()
		{
			IClient client = null;
			try
			{
				while (!ShouldQuit)
				{
					Message m = null;
					try
					{
						if (client == null || client.CloseDetected)
							client = ClientProviders.ConnectTo (null, Configuration.DefaultEncryptionKey);
						m = client.ExtractMessage (postBox);
					}
					catch (Exception ex)
					{
						EPOApp.LogE ("Unable to read post box {0}: {1}", postBox, ex.Message);
						if (client != null)
							client.Dispose ();
						client = null;
					}
					if (m == null)
					{
						QuitWaitHandle.WaitOne (500, false);
						continue;
					}
					try
					{
						handler.ReceivedMessage (this, postBox, m);
					}
					catch (Exception ex)
					{
						Message stored;
						bool wait = false;
						try
						{
							if (handler.ShouldRetryMessageOnError (this, postBox, ref m, out stored, ref wait, ex))
							{
								client.Store (m, postBox);
								QuitWaitHandle.WaitOne (wait ? 5000 : 500, false);
							}
							else
							{
								EPOApp.LogE ("Message from {0} failed, moved to {1}: {2}", postBox, errorPostBox, ex);
								client.Store (stored ?? m, errorPostBox);
							}
						}
						catch (Exception storeError)
						{
							EPOApp.LogE ("Failed message from {0} could not be stored, it is lost: {1}", postBox, storeError.Message);
						}
					}
				}
			}
			finally
			{
				if (client != null)
					client.Dispose ();
			}
			return null;
		}
	}
}
