using System;

namespace Renrilin
{
    /// <summary>
    /// What AudioSource knows of a packet beside its bytes.
    /// </summary>
    class AudioPacketMetadata
    {
        public int NumberOfFrames;
        public DateTime TimeCaptured;
    }
}
