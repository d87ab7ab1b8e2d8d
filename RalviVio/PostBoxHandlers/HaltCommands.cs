/*
 * Releases halted messages back into routing. A message sent to the halt postbox carries an XML
 * body whose data element must have the content type "protocol/halt/command/resume" and at least
 * one queue child, each naming a halt queue. For every named queue, the messages held in
 * "Protocol/Halt/Queues/<name>" are moved into the manager's in-postbox. Any other content type, a
 * missing data element or an invalid queue name ends processing with an ApplicationException.
 */
using System;
using System.Xml;
using EPO.Framework;
using EPO.Framework.Messaging;

namespace RalviVio.PostBoxHandlers
{
	public class HaltCommands : PostBoxHandler
	{
		#region Constructor
		public HaltCommands(PostBoxManager postBoxManager)
			: base(postBoxManager.Get("Protocol/Halt"))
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
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(messageObj.MessageAsString);
			XmlElement el = xmlDoc.DocumentElement;
			// Only a direct child named data of the root element is examined; the root's own name
			// is not checked.
			XmlElement data = el.SelectSingleNode("data") as XmlElement;
			if (data == null)
				throw new ApplicationException("Message does not contains a data element");
			System.Xml.XmlNodeList queueListNodeList;
			switch (data.GetAttribute("content-type"))
			{
				case "protocol/halt/command/resume":
					queueListNodeList = data.SelectNodes("queue");
					if (queueListNodeList.Count == 0)
						throw new ApplicationException("protocol/halt/command/resume expected queue sub-elements");
					break;
				default:
					throw new ApplicationException(String.Format("Message directed at postbox {0} must contain a valid command", PostBox.Name));
			}
			PostBox inPostBox = postBoxManager.InPostBox;
			foreach(XmlElement queue in queueListNodeList)
			{
				string queueName = queue.InnerText.Trim();
				// A name must be non-empty and contain no '/', so "A" selects
				// "Protocol/Halt/Queues/A" but "A/B" is rejected. Queues listed earlier have
				// already been moved when a later name fails.
				if (queueName.Length==0 || queueName.IndexOf('/')>=0 || !PostBoxName.IsNameValid(queueName))
					throw new ApplicationException(String.Format("protocol/halt/command/resume encountered an invalid queue name {0}", queueName));
				string haltPostBoxName = "Protocol/Halt/Queues/" + queueName;
				PostBox haltQueue = postBoxManager.Get(haltPostBoxName);
				// The count is read once, so only as many messages as were queued at the start are
				// moved. Extract returning null ends the loop early.
				int nrLeft = haltQueue.Count;
				while (--nrLeft >= 0)
				{
					Message transferringMessage = haltQueue.Extract();
					if (transferringMessage == null)
						break;
					try
					{
						inPostBox.Store(transferringMessage);
					}
					catch
					{
						haltQueue.Store(transferringMessage);
						throw;
					}
				}
			}
		}
	}
}
