/*
 * Holds one audio packet: its plain bytes, an encrypted copy whose presence EncryptedDataAvailable
 * flags (false at first), its metadata, sequence number and size.
 */
using System.Collections.Concurrent;
using Org.BouncyCastle.Crypto;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Modes;
using Renrilin;

namespace Renrilin
{
    internal class AudioData
    {
        public byte[] AudioPacketBytes;
        public byte[] AudioPacketBytesEncrypted;
        public bool EncryptedDataAvailable = false;
        public AudioPacketMetadata PacketMetadata;
        public ushort SeqNum;
        public int AudioPacketSize;
    }
}
