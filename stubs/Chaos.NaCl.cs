// Stand-in for the Chaos.NaCl library, which no package registry serves: only the members that
// RenriLin calls, handing the Ed25519 work on to BouncyCastle.
using System;
using Rfc8032 = Org.BouncyCastle.Math.EC.Rfc8032;

namespace Chaos.NaCl
{
    public static class Ed25519
    {
        public static byte[] PublicKeyFromSeed(byte[] privateKeySeed)
        {
            byte[] publicKey = new byte[Rfc8032.Ed25519.PublicKeySize];
            Rfc8032.Ed25519.GeneratePublicKey(privateKeySeed, 0, publicKey, 0);
            return publicKey;
        }

        /// <summary>
        /// The expanded private key is the 32-byte seed followed by the 32-byte public key.
        /// </summary>
        public static void KeyPairFromSeed(out byte[] publicKey, out byte[] expandedPrivateKey, byte[] privateKeySeed)
        {
            publicKey = PublicKeyFromSeed(privateKeySeed);
            expandedPrivateKey = new byte[64];
            Array.Copy(privateKeySeed, 0, expandedPrivateKey, 0, 32);
            Array.Copy(publicKey, 0, expandedPrivateKey, 32, 32);
        }

        public static byte[] Sign(byte[] message, byte[] expandedPrivateKey)
        {
            byte[] signature = new byte[Rfc8032.Ed25519.SignatureSize];
            Rfc8032.Ed25519.Sign(expandedPrivateKey, 0, message, 0, message.Length, signature, 0);
            return signature;
        }
    }

    public static class CryptoBytes
    {
        public static string ToBase64String(byte[] input)
        {
            return Convert.ToBase64String(input);
        }

        public static byte[] FromBase64String(string input)
        {
            return Convert.FromBase64String(input);
        }
    }
}
