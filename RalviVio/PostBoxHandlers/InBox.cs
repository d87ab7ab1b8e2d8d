/*
 * Routes each message stored in the manager's in-postbox. A message with no transits goes straight
 * to its To postbox. Otherwise it goes to the protocol postbox named after its first transit, such
 * as the "/Halt" and "/Resolve" postboxes under the system protocol root.
 */
using System;
using EPO.Framework;
using EPO.Framework.Messaging;
using EPO.Framework.Log;

namespace RalviVio.PostBoxHandlers
{
	public class InBox : PostBoxHandler
	{
		#region Constructor
		public InBox(PostBoxManager postBoxManager)
			: base(postBoxManager.InPostBox)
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
			// We'll need to make a copy of the message (we're not going to serialize on the in
			// process communication...

			Message messageCpy = messageObj.Clone();

            if (messageObj.To.PostBox == null)
				throw new ApplicationException("Message has no to element or that to element does not contain a postbox");
            // A message without any sender gets a resolve transit for this device as its sender.
            if (messageObj.From.Count==0)
                messageObj.From.Add(new ResolveTransit(EPOApp.DeviceName));

			Transit trans = messageObj.To.GetFirst();
			PostBox target;
			if (trans == null)
				target = postBoxManager.Get(messageObj.To.PostBox);
			else
			{
				trans.Validate();
				// For example, a transit whose protocol is Halt targets "<root>/Halt", which
				// HaltProtocol serves. The name is validated before the postbox is fetched.
				string protocolName = PostBoxName.SystemProtocolRootPostBox + "/" + trans.Protocol;
				PostBoxName.ThrowIfNotValid(protocolName);
				target = postBoxManager.Get(protocolName);
			}

			try
			{
				target.Store(messageObj);
			}
			catch
			{
				PostBox.DirectStore(messageCpy);
				throw;
			}
		}
	}
}
