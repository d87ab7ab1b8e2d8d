using System;
using System.Collections;
using System.Xml;
using EPO.Framework.Log;
using EPO.Framework.Messaging;
using EPO.Framework.Threading;
using EPO.Framework.Xml;

namespace RalviVio.PostBoxHandlers
{
	public class SplitProtocol : PostBoxHandler
	{
		private PostBoxManager postBoxManager;

		public override bool AllowCallOnStored
		{
			get { return true; }
		}

		public override bool AllowReentrant
		{
			get { return true; }
		}

		public override bool OneThreadOnly // If subclass supports reentrance, override this function and return false to allow this post box to be processed using multiple threads
		{
			get { return false; }
		}

		public override bool HandlesMessages
		{
			get { return true; }
		}

		public SplitProtocol(PostBoxManager postBoxManager)
			: base(postBoxManager.Get(PostBoxName.SystemProtocolRootPostBox + "/Split"))
		{
			this.postBoxManager = postBoxManager;
		}

		protected override void Tick()
		{
		}

		protected override void ProcessMessage(Message messageObj, out int waitMs)
		{
			waitMs = -1;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(messageObj.MessageAsString);
			XmlElement rootElement = xmlDoc.DocumentElement;

            XmlElement toElement = XmlElementWalker.First(rootElement, "to");
			if (toElement == null)
				throw new ApplicationException("Message has no to element");

            XmlElement fromElement = XmlElementWalker.First(rootElement, "from");
			if (fromElement == null)
				throw new ApplicationException("Message has no from element");

            XmlElement deviceElement = XmlElementWalker.First(toElement, "device");
			if (deviceElement == null)
				throw new ApplicationException("Message's to element contains no devices");

            if (deviceElement.GetAttribute("protocol") != "split")
				throw new ApplicationException("Message's first to-device must have protocol split");

            ArrayList routes = new ArrayList();

            foreach (XmlElement route in new XmlNodeWalker(deviceElement, "route"))
            {
				routes.Add(route);
            }

			if (routes.Count == 0)
				throw new ApplicationException("Split protocol requires one or more routes");

            // OK, we now handle the message to this protocol: Remove it

			toElement.RemoveChild(deviceElement);

            // As we remove this device, add "senton"
			deviceElement.SetAttribute("senton", DateTime.Now.ToUniversalTime().ToString("u"));

            // And place it in the from-part
			fromElement.AppendChild(deviceElement);

			string deviceDefaultPostBox = toElement.GetAttribute("postbox");
			string restOfDevices = toElement.InnerXml;

			PostBox inPostBox = this.postBoxManager.InPostBox;

			for (int i=routes.Count-1;i>=0;i--)
			{
				XmlElement route = (XmlElement)routes[i];

                string usePostBoxAttr = deviceDefaultPostBox;
				if (route.HasAttribute("postbox"))
					usePostBoxAttr = route.GetAttribute("postbox");

				toElement.SetAttribute("postbox", usePostBoxAttr);
				toElement.InnerXml = route.InnerXml + restOfDevices;

				inPostBox.Store(new Message(rootElement.OuterXml)); // We don't want the OuterXml to be cached as the DirectStore functionality in post boxes
																   // rely on an external owner of the message
			}
		}
	}
}
