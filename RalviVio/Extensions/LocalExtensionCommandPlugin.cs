/*
 * Plugin that answers extension commands from its own table of handlers keyed by command number,
 * and otherwise defers to the handlers returned by TcpListener.GetAllCommandHandlers.
 * HandlesCommand and StartHandling run the same lookup, so a claimed command is either served
 * locally or forwarded to the first other handler that accepts it.
 */
using System.Collections;
using EPO.Framework.Extensions;
using RalviVio.Extensions.Commands;

namespace RalviVio.Extensions
{
    public class LocalExtensionCommandPlugin : IExtensionCommandHandler
    {
        private PostBoxManager postBoxManager;
        private Hashtable commands = new Hashtable();

        public LocalExtensionCommandPlugin(PostBoxManager postBoxManager)
        {
            this.postBoxManager = postBoxManager;
            Add(new Cmd_ExtractMessage());
            Add(new Cmd_ListPostBoxes());
            Add(new Cmd_SendMessage());
        }

        private void Add(BaseHandler cmdHandler)
        {
            // Because this is an indexer assignment, a later handler with the same number replaces
            // the earlier one.
            commands[cmdHandler.CommandNumber] = cmdHandler;
        }

        public bool HandlesCommand(IExtensionCommandInfo commandInfo)
        {
            // Once the manager is disposed, the plugin claims no command, so the listener moves on
            // to other plugins or sends an unknown-command error.
            if (postBoxManager.IsDisposed)
                return false;

            if (commands.ContainsKey(commandInfo.CommandNumber))
                return true;

            foreach (IExtensionCommandHandler handler in TcpListener.GetAllCommandHandlers())
            {
                if (handler.HandlesCommand(commandInfo))
                    return true;
            }
            return false;
        }

        public void StartHandling(IExtensionCommandInfo commandInfo)
        {
            BaseHandler baseHandler = (BaseHandler) commands[commandInfo.CommandNumber];

            if (baseHandler != null)
                baseHandler.StartHandling(postBoxManager, commandInfo);
            else
            {
                // Pass it on to the next one that handles the command
                foreach (IExtensionCommandHandler handler in TcpListener.GetAllCommandHandlers())
                {
                    if (handler.HandlesCommand(commandInfo))
                    {
                        handler.StartHandling(commandInfo);
                        return;
                    }
                }

                // Reached when a forwarding handler accepted the command during HandlesCommand but
                // none accepts it now.
                commandInfo.SendError("Command is not handled anymore, handler just disconnected");
            }
        }
    }
}
