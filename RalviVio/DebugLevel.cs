/*
 * Holds the named debug-output levels 1 and 2; never instantiated.
 */
namespace RalviVio
{
    public sealed class DebugLevel
    {
        public const int TransferSpeed = 1;

        public const int Availability = 2;

        private DebugLevel ()
        {
        }
    }
}
