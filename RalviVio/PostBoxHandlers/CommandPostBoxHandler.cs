/*
 * Runs command messages that arrive in the "Commands/RalviVio" postbox. If a message's data is a
 * MessageCommandData, the data is told which message carries it and is then started. Any other
 * data only produces an error log entry. The handler reports itself as not reentrant and
 * single-threaded.
 */
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Commands;
using EPO.Framework.Log;

namespace RalviVio.PostBoxHandlers
{
	public class CommandPostBoxHandler : PostBoxHandler
	{
		#region Constructor
		public CommandPostBoxHandler(PostBoxManager postBoxManager)
			: base(postBoxManager.Get("Commands/RalviVio"))
		{
			this.postBoxManager = postBoxManager;
		}
		#endregion

		PostBoxManager postBoxManager;
		public override bool AllowCallOnStored
		{
			get { return false; }
		}

		public override bool AllowReentrant
		{
			get { return false; }
		}

		public override bool OneThreadOnly
		{
			get { return true; }
		}

		public override bool HandlesMessages
		{
			get { return true; }
		}

		protected override void Tick()
		{
		}

		protected override void ProcessMessage(Message messageObj, out int waitMs)
		{
			waitMs = -1;
			using (LogHolder log = new LogHolder(GetType()))
			{        
				MessageData msgData = messageObj.GetData();
				// For other data no exception leaves this method; the content type is logged and
				// processing returns normally.
				if (msgData as MessageCommandData != null)
				{
					MessageCommandData msgCmdData = (MessageCommandData)msgData;
					msgCmdData.ExecutingMessage = messageObj;
					msgCmdData.StartExecute();
				}
				else
				{
					log.LogE("Unknown command message: {0}", messageObj.ContentType);
				}
			}
		}
	}
}
