/*
 * Pairs one packet's raw bytes with the IP endpoint it concerns.
 */
namespace Renrilin
{
    using System.Net;

    internal class ResendRequest
    {
        public IPEndPoint ipEndpoint;
        public byte[] packet;
    }
}
