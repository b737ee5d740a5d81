namespace Renrilin.Global
{
    /// <summary>
    /// Process-wide switches: the first three come from the command line, Closing is set once
    /// shutdown has begun.
    /// </summary>
    static class GlobalFlags
    {
        public static bool SilentStart;
        public static bool IsIsolated;
        public static bool StopRemoteZeroConf;
        public static volatile bool Closing;
    }
}
