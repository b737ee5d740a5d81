/*
 * Tests PIN pairing against PinReceiver, a fake receiver implementing the server side of SRP-6
 * over SHA-1 with the RFC 5054 2048-bit group. PinReceiver.Post counts calls to pair-setup-pin.
 * The first call returns the salt and B, the second checks the client proof and answers with the
 * server proof, and the third, which carries the public key, either succeeds or returns null.
 * PinReceiver also supplies the PIN through UserInput. Other tests round-trip the binary plist
 * helpers and check what AirPlaySRPClient refuses.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Claunia.PropertyList;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Renrilin;
using Xunit;

namespace RenriLin.Tests
{
    /// <summary>
    /// The receiver's side of PIN pairing: it answers with its salt and B, refuses a client proof
    /// other than SHA1(SHA1(N) xor SHA1(g) | SHA1(I) | salt | A | B | K) over its own 40-byte K,
    /// and can refuse the last step, which carries the encrypted public key.
    /// </summary>
    class PinReceiver : IDeviceVerificationHelper
    {
        /// <summary>
        /// N and G set up the server and also feed the SHA1(N) xor SHA1(g) term of the proof.
        /// </summary>
        static readonly Srp6GroupParameters group = Srp6StandardGroups.rfc5054_2048;
        readonly byte[] salt;
        readonly bool refuseKey;
        Srp6Server server = new Srp6Server();
        byte[] user, b;
        /// <summary>
        /// Counts pair-setup-pin posts and never resets, so each pairing needs a new PinReceiver.
        /// </summary>
        int step;

        public PinReceiver(byte[] salt, bool refuseKey)
        {
            this.salt = salt;
            this.refuseKey = refuseKey;
        }

        /// <summary>
        /// The same PIN builds the verifier in Post and is returned to Pair as the user's input, so
        /// both sides derive the same secret.
        /// </summary>
        public string UserInput() => "3817";

        static byte[] sha1(params byte[][] parts)
        {
            var digest = new Sha1Digest();
            foreach (byte[] part in parts)
                digest.BlockUpdate(part, 0, part.Length);
            byte[] hash = new byte[20];
            digest.DoFinal(hash, 0);
            return hash;
        }

        /// <summary>
        /// Serialises one or two data entries as a binary plist; a null key2 leaves out the second
        /// entry.
        /// </summary>
        static byte[] plist(string key1, byte[] value1, string key2, byte[] value2)
        {
            var dict = new NSDictionary();
            dict.Add(key1, NSObject.Wrap(value1));
            if (key2 != null) dict.Add(key2, NSObject.Wrap(value2));
            var stream = new MemoryStream();
            PropertyListParser.SaveAsBinary(dict, stream);
            return stream.ToArray();
        }

        public PostResponse Post(string path, byte[] content, int contentLength, string contentType)
        {
            // Posts to other paths are answered with an empty 200 without any check.
            if (path != "pair-setup-pin")
                return new PostResponse { StatusCode = 200, Content = new byte[0] };
            step++;
            if (step == 1)
            {
                user = Encoding.UTF8.GetBytes(((NSDictionary)PropertyListParser.Parse(content)).ObjectForKey("user").ToString());
                // The verifier g^x mod N is built from the salt, the user name sent by the client
                // and the PIN.
                BigInteger x = Srp6Utilities.CalculateX(new Sha1Digest(), group.N, salt, user, Encoding.UTF8.GetBytes(UserInput()));
                server.Init(group.N, group.G, group.G.ModPow(x, group.N), new Sha1Digest(), new SecureRandom());
                // AsUnsignedByteArray drops any sign byte, so B is sent as plain big-endian bytes.
                // The same bytes are reused in the proof.
                b = BigIntegers.AsUnsignedByteArray(server.GenerateServerCredentials());
                return new PostResponse { StatusCode = 200, Content = plist("salt", salt, "pk", b) };
            }
            if (step == 2)
            {
                byte[] a = BinaryPlistConverter.DecodePK(content), proof = BinaryPlistConverter.DecodeProof(content);
                byte[] s = BigIntegers.AsUnsignedByteArray(server.CalculateSecret(new BigInteger(1, a)));
                // K is 40 bytes: SHA1(S | 00 00 00 00) followed by SHA1(S | 00 00 00 01).
                byte[] k = sha1(s, new byte[] { 0, 0, 0, 0 }).Concat(sha1(s, new byte[] { 0, 0, 0, 1 })).ToArray();
                // XORs the two 20-byte hashes byte by byte.
                byte[] nXorG = sha1(BigIntegers.AsUnsignedByteArray(group.N)).Zip(sha1(BigIntegers.AsUnsignedByteArray(group.G)), (n, g) => (byte)(n ^ g)).ToArray();
                byte[] expected = sha1(nXorG, sha1(user), salt, a, b, k);
                // A wrong proof gets a null response instead of a status code.
                if (!proof.SequenceEqual(expected))
                    return null;
                // The server proof is SHA1(A | client proof | K).
                return new PostResponse { StatusCode = 200, Content = plist("proof", sha1(a, expected, k), null, null) };
            }
            // Third and later posts: null when refuseKey is set, otherwise an empty 200.
            return refuseKey ? null : new PostResponse { StatusCode = 200, Content = new byte[0] };
        }
    }

    public class PairingTests
    {
        [Fact]
        public void PlistRequestsRoundTripThroughTheParser()
        {
            var user = (NSDictionary)PropertyListParser.Parse(BinaryPlistConverter.EncodeUserID("renrilin"));
            Assert.Equal("pin", user.ObjectForKey("method").ToString());
            Assert.Equal("renrilin", user.ObjectForKey("user").ToString());
            // A null user name gives null instead of a plist.
            Assert.Null(BinaryPlistConverter.EncodeUserID(null));

            byte[] pk = { 1, 2, 3 }, proof = { 4, 5 };
            byte[] both = BinaryPlistConverter.EncodePKAndProof(pk, proof);
            Assert.Equal(pk, BinaryPlistConverter.DecodePK(both));
            Assert.Equal(proof, BinaryPlistConverter.DecodeProof(both));
        }

        [Fact]
        public void SrpClientRefusesMissingInputsAndASecondRun()
        {
            var client = new AirPlaySRPClient();
            // An empty PIN fails, leaves the client in an error state and produces no proof.
            Assert.False(client.Process("user", "", new byte[] { 1 }, new byte[] { 2 }));
            Assert.True(client.IsErrorState);
            Assert.Null(client.Proof);

            var fresh = new AirPlaySRPClient();
            // Any 16-byte salt and non-empty server key are accepted once; a second Process call
            // on the same client returns false.
            Assert.True(fresh.Process("user", "1234", new byte[16], Encoding.ASCII.GetBytes("server public key")));
            Assert.NotNull(fresh.PK);
            Assert.False(fresh.Process("user", "1234", new byte[16], new byte[] { 9 }));
            Assert.False(fresh.VerifyServerProof(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void PinPairingEndsWithAKeyOnlyWhenTheReceiverTakesEveryStep()
        {
            // A salt that begins with a zero byte, as one in 256 do.
            byte[] salt = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            // On success Pair returns a Base64 key of 32 bytes.
            string key = DeviceVerificationHandler.Pair("RenriLin", new PinReceiver(salt, false));
            Assert.Equal(32, Convert.FromBase64String(key).Length);

            // When the receiver refuses the public-key step, Pair throws a plain Exception whose
            // message mentions the public key.
            Exception refused = Assert.Throws<Exception>(() => DeviceVerificationHandler.Pair("RenriLin", new PinReceiver(salt, true)));
            Assert.Contains("public key", refused.Message);
        }
    }
}
