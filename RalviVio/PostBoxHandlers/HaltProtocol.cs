/*
 * Parks a message that carries a halt transit. The first transit in its To list must be a
 * HaltTransit, which is validated and then moved from To to the end of From. The message is then
 * stored in "Protocol/Halt/Queues/<Slot>". HaltCommands empties those queues back into the
 * in-postbox when it receives a resume command.
 */
using System;
using EPO.Framework.Messaging;

namespace RalviVio.PostBoxHandlers
{
	public class HaltProtocol : PostBoxHandler
	{
		#region Constructor
		public HaltProtocol(PostBoxManager postBoxManager)
			: base(postBoxManager.Get(PostBoxName.SystemProtocolRootPostBox+"/Halt"))
		{
			this.postBoxManager = postBoxManager;
		}
		#endregion

		PostBoxManager postBoxManager;

		public override bool AllowCallOnStored
		{
			get { return true; }
		}

		public override bool AllowReentrant
		{
			get { return true; }
		}

		public override bool OneThreadOnly
		{
			get { return false; }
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
			HaltTransit ht = messageObj.To.GetFirst() as HaltTransit;
			if (ht == null)
				throw new ApplicationException("Message's first to-device must have protocol halt");
			ht.Validate();
			messageObj.To.RemoveAt(0);
			messageObj.From.Add(ht);
			
			string haltPostBoxName = "Protocol/Halt/Queues/" + ht.Slot;
			PostBox haltQueue = postBoxManager.Get(haltPostBoxName);
			haltQueue.Store(messageObj);
		}
	}
}
