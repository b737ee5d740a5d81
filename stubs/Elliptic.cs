// Stand-in for the Elliptic (Curve25519) library, which no package registry serves: only the
// members that RenriLin calls, handing the X25519 work on to BouncyCastle.
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace Elliptic
{
    public static class Curve25519
    {
        public static byte[] ClampPrivateKey(byte[] rawKey)
        {
            byte[] key = (byte[])rawKey.Clone();
            key[0] &= 248;
            key[31] &= 127;
            key[31] |= 64;
            return key;
        }

        public static byte[] GetPublicKey(byte[] privateKey)
        {
            byte[] publicKey = new byte[X25519.PointSize];
            X25519.ScalarMultBase(privateKey, 0, publicKey, 0);
            return publicKey;
        }

        public static byte[] GetSharedSecret(byte[] privateKey, byte[] peerPublicKey)
        {
            byte[] secret = new byte[X25519.PointSize];
            X25519.ScalarMult(privateKey, 0, peerPublicKey, 0, secret, 0);
            return secret;
        }
    }
}
