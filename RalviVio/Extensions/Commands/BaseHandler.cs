/*
 * Base for command handlers, each of which carries a fixed command number and processes one
 * request against the post box manager.
 */
using EPO.Framework.Extensions;

namespace RalviVio.Extensions.Commands
{
    public abstract class BaseHandler
    {
        private readonly int commandNumber;

        protected BaseHandler(int commandNumber)
        {
            this.commandNumber = commandNumber;
        }

        public int CommandNumber
        {
            get { return commandNumber; }
        }

        public abstract void StartHandling(PostBoxManager postBoxManager, IExtensionCommandInfo commandInfo);
    }
}
