using System;
using System.Threading;

namespace EPO.Framework.Messaging.Commands
{
	/// <summary>Message data that is a command: StartExecute runs Execute on a pool thread.</summary>
	public abstract class MessageCommandData : MessageData
	{
		[NonSerialized]
		private Message executingMessage;

		public Message ExecutingMessage
		{
			get { return executingMessage; }
			set { executingMessage = value; }
		}

		protected abstract void Execute ();

		public void StartExecute ()
		{
			ThreadPool.QueueUserWorkItem (delegate {
				try
				{
					Execute ();
				}
				catch (Exception ex)
				{
					EPOApp.LogE ("Command {0} failed: {1}", GetType ().Name, ex);
				}
			});
		}
	}
}
