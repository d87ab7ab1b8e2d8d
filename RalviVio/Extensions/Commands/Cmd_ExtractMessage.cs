/*
 * Two post box command handlers: one removes a message from a named box and returns its text, and
 * the other lists every box with its message count.
 */
using EPO.Framework.Extensions;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Clients;

namespace RalviVio.Extensions.Commands
{
    public class Cmd_ExtractMessage : BaseHandler
    {
        public Cmd_ExtractMessage()
            : base(0x01000001)
        {
        }

        public override void StartHandling(PostBoxManager postBoxManager, IExtensionCommandInfo commandInfo)
        {
            string postBoxName = commandInfo.Reader.GetString();
            PostBox postBox = postBoxManager.Get(postBoxName);

            // When Extract returns null, the reply is an empty byte array instead of an encoded
            // string.
            Message msg = postBox.Extract();

            if (msg == null)
                commandInfo.SendResponse(new byte[0]);
            else
            {
                BinaryPackageWriter writer = new BinaryPackageWriter();
                writer.AddString(msg.MessageAsString);

                commandInfo.SendResponse(writer);
            }
        }
    }


    public class Cmd_ListPostBoxes : BaseHandler
    {
        public Cmd_ListPostBoxes()
            : base(0x01000003)
        {
        }

        public override void StartHandling(PostBoxManager postBoxManager, IExtensionCommandInfo commandInfo)
        {
            BinaryPackageWriter writer = new BinaryPackageWriter();

            // Each box is written as a 1 marker byte, then its name, then its count, and a final 0
            // byte ends the list, so two boxes encode as 1,name,count,1,name,count,0.
            foreach (PostBox postBox in postBoxManager.GetAllPostBoxes())
            {
                writer.AddByte(1);
                writer.AddString(postBox.Name);
                writer.AddInt(postBox.Count);
            }

            writer.AddByte(0); // No more boxes

            commandInfo.SendResponse(writer);
        }
    }
}
