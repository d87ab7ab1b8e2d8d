/*
 * Handles command 0x01000002: it reads a string from the request, wraps it in a Message, stores it
 * in the manager's incoming post box and sends an empty reply.
 */
using EPO.Framework.Extensions;
using EPO.Framework.Messaging;

namespace RalviVio.Extensions.Commands
{
    public class Cmd_SendMessage : BaseHandler
    {
        public Cmd_SendMessage()
            : base(0x01000002)
        {
        }

        public override void StartHandling(PostBoxManager postBoxManager, IExtensionCommandInfo commandInfo)
        {
            string message = commandInfo.Reader.GetString();
            Message msg = new Message(message);

            postBoxManager.InPostBox.Store(msg);

            commandInfo.SendResponse(new byte[0]);
        }
    }
}
