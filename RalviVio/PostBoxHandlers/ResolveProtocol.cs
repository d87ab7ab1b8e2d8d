/*
 * Queues messages that are waiting for resolution. The first transit in the To list must be a
 * ResolveTransit; after validation, the message is stored in "Protocol/Resolve/Queues/<Device>".
 * Unlike the halt handler, this handler leaves the transit in the To list, and Start adds nothing
 * to the base class.
 */
using System;
using EPO.Framework;
using EPO.Framework.Messaging;

namespace RalviVio.PostBoxHandlers
{
	public class ResolveProtocol : PostBoxHandler
	{
		#region Constructor
        public ResolveProtocol(PostBoxManager postBoxManager)
            : base(postBoxManager.Get(PostBoxName.SystemProtocolRootPostBox + "/Resolve"))
		{
			this.postBoxManager = postBoxManager;
		}
		#endregion

		public override void Start()
		{
			base.Start();
		}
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
			ResolveTransit rt = messageObj.To.GetFirst() as ResolveTransit;
			if (rt == null)
				throw new ApplicationException("Message's first to-device must have protocol resolve");
			rt.Validate();
			
			// For example, device "D" maps to the queue "Protocol/Resolve/Queues/D".
			string resolvePostBoxName = "Protocol/Resolve/Queues/" + rt.Device;
			PostBox resolveQueue = postBoxManager.Get(resolvePostBoxName);
			resolveQueue.Store(messageObj);
		}
	}
}
