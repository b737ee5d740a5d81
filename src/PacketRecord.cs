using System;

namespace Renrilin
{
    /// <summary>
    /// One line of the PacketLogger's list.
    /// </summary>
    class PacketRecord
    {
        public string Type;
        public string Name;
        public DateTime Time;
        public UInt16 SeqNumber;
        public string Note;
        public int TimeToSend;
    }
}
