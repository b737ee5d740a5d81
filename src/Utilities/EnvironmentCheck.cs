using System;
using System.Reflection;
using System.Threading;

namespace Renrilin.Utilities
{
    static class EnvironmentCheck
    {
        /// <summary>
        /// The version of the running program, taken from its assembly.
        /// </summary>
        public static Version RenrilinVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Waits up to 30 seconds for the WPF application and its dispatcher to exist, so that
        /// callers on other threads can marshal to it. Returns false when it never came up.
        /// </summary>
        public static bool WaitForCurrentAppToComeAlive()
        {
            for (int i = 0; i < 300; i++)
            {
                if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
