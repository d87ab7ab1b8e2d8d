namespace RalviVio
{
    /// <summary>Entry point: runs the message service (console mode; "-service" for service mode).</summary>
    internal static class Program
    {
        private static int Main (string[] args)
        {
            return new RalviVio ().Start (args);
        }
    }
}
