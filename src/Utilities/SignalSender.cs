using System.Diagnostics;
using System.Threading;

namespace Renrilin.Utilities
{
    /// <summary>
    /// Records a named event. The program names no telemetry server, so every signal goes to
    /// Trace.
    /// </summary>
    static class SignalSender
    {
        public static void SendSignal(string signal)
        {
            Trace.WriteLine("Signal: " + signal);
        }

        public static void SendSignalAsync(string signal)
        {
            ThreadPool.QueueUserWorkItem(o => SendSignal(signal));
        }
    }
}
