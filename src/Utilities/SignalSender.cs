// Stand-in for the program's signal and feedback server, which the program does not name: every
// signal goes to Trace.
using System.Diagnostics;
using System.Threading;

namespace Renrilin.Utilities
{
    /// <summary>
    /// Records a named event.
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
