using System;

namespace Renrilin
{
    /// <summary>
    /// The HTTP server that receivers call to remote-control their stream. (Shell.)
    /// </summary>
    class DACPServer
    {
        public static string DacpID { get; private set; }
        public void Dispose() { }
    }
}
