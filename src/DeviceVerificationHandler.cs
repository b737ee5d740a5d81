/*
 * Pairs with a receiver and later verifies that pairing, sending every request through the
 * helper's Post. Pair runs a PIN-based SRP exchange and checks the receiver's proof. It then sends
 * a new Ed25519 public key, encrypted with AES-GCM under keys derived from the SRP session key,
 * and returns that key's seed as Base64. Verify takes that string back and rebuilds the key pair.
 * It runs a Curve25519 exchange and returns a signature over both exchange keys, encrypted with
 * AES-CTR under keys derived from the shared secret. Nothing is stored between calls.
 */
using Chaos.NaCl;
using Elliptic;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Renrilin
{
    class DeviceVerificationHandler
    {
        /**************************************************************DHE**************************************************************/
        private static byte[] generateRandom32ByteKey()
        {
            // 32 bytes from the system cryptographic RNG, used as an Ed25519 seed and as a
            // Curve25519 private key before clamping.
            byte[] key = new byte[32];
            RandomNumberGenerator.Create().GetBytes(key);
            return key;
        }
        private static byte[] generateAES_IV(string prefixText, byte[] sharedSecret)
        {
            // Hashes the UTF-8 label followed by the secret with SHA-512 and keeps the first 16
            // bytes, so only the label tells a key apart from an IV; the same 16 bytes also serve
            // as an AES-128 key.
            var sha512Digest = new Org.BouncyCastle.Crypto.Digests.Sha512Digest();
            byte[] bytes = Encoding.UTF8.GetBytes(prefixText);
            sha512Digest.BlockUpdate(bytes, 0, bytes.Length);
            sha512Digest.BlockUpdate(sharedSecret, 0, sharedSecret.Length);
            bytes = new byte[sha512Digest.GetDigestSize()];
            sha512Digest.DoFinal(bytes, 0);
            byte[] IVBytes = new byte[16]; // AES 128 => IV Size = 16 Bytes
            Array.Copy(bytes, 0, IVBytes, 0, 16);

            return IVBytes;
        }
        private static byte[] aesGcmEncrypt(byte[] seed, byte[] bytesToEncrypt)
        {
            byte[] key = generateAES_IV("Pair-Setup-AES-Key", seed);
            byte[] IV = generateAES_IV("Pair-Setup-AES-IV", seed);

            // Only the last byte is bumped, so 255 wraps to 0 with no carry into byte 14; the
            // receiver must use the same nonce to decrypt.
            IV[IV.Length - 1]++;

            // Initialize Bouncy Castle AES-GCM Cipher (GCM mode with 128‑bit tag)
            var gcmBlockCipher = new GcmBlockCipher(new AesFastEngine());

            // Create parameters: key + IV
            var keyParameter = ParameterUtilities.CreateKeyParameter("AES", key);
            ICipherParameters parameters = new ParametersWithIV(keyParameter, IV);

            gcmBlockCipher.Init(true, parameters); // true = encrypt

            // Allocate output buffer
            byte[] resultBytes = new byte[gcmBlockCipher.GetOutputSize(bytesToEncrypt.Length)];
            // ProcessBytes may hold data back; DoFinal writes the rest and appends the 16-byte
            // tag, so a 32-byte input yields 48 bytes.
            int outputOffset = gcmBlockCipher.ProcessBytes(bytesToEncrypt, 0, bytesToEncrypt.Length, resultBytes, 0);

            gcmBlockCipher.DoFinal(resultBytes, outputOffset);
            return resultBytes;
        }

        private static byte[] aesCtrEncrypt(byte[] seed, byte[] bytesToEncrypt, byte[] signature)
        {
            byte[] key = generateAES_IV("Pair-Verify-AES-Key", seed);
            byte[] IV = generateAES_IV("Pair-Verify-AES-IV", seed);
            // Each ProcessBlock XORs one 16-byte block with the next keystream block and advances
            // the counter, so call order decides which keystream each block gets.
            var blockCipher = new SicBlockCipher(new AesFastEngine());
            var keyParams = ParameterUtilities.CreateKeyParameter("AES", key);
            ICipherParameters parameters = new ParametersWithIV(keyParams, IV);
            blockCipher.Init(true, parameters);

            //Encrypt Text first 64 bytes i.e 4-Blocks
            byte[] encryptedText1 = new byte[16];
            // All four outputs land in the same scratch buffer and are discarded; these calls only
            // move the counter past 64 bytes, so bytesToEncrypt needs at least 64 bytes.
            blockCipher.ProcessBlock(bytesToEncrypt, 0, encryptedText1, 0);
            blockCipher.ProcessBlock(bytesToEncrypt, 16, encryptedText1, 0);
            blockCipher.ProcessBlock(bytesToEncrypt, 32, encryptedText1, 0);
            blockCipher.ProcessBlock(bytesToEncrypt, 48, encryptedText1, 0);

            //Encrypt Signature with the keystream following the first 64 bytes
            byte[] encryptedText = new byte[64];
            // signature must be 64 bytes, the size of an Ed25519 signature.
            blockCipher.ProcessBlock(signature, 0, encryptedText, 0);
            blockCipher.ProcessBlock(signature, 16, encryptedText, 16);
            blockCipher.ProcessBlock(signature, 32, encryptedText, 32);
            blockCipher.ProcessBlock(signature, 48, encryptedText, 48);

            return encryptedText;
        }

        /// <summary>
        /// Concatenates in argument order; 4 + 32 + 32 bytes gives Verify's 68-byte first message.
        /// </summary>
        private static byte[] combine(byte[] first, byte[] second)
        {
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }
        private static byte[] combine(byte[] first, byte[] second, byte[] third)
        {
            byte[] ret = new byte[first.Length + second.Length + third.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            Buffer.BlockCopy(third, 0, ret, first.Length + second.Length, third.Length);
            return ret;
        }
        /**************************************************************DHE**************************************************************/

        public static string Pair(string ID, IDeviceVerificationHelper helper)
        {
            PostResponse pinCodeResponse = helper.Post("pair-pin-start", null, 0, null);
            string pinCode = helper.UserInput();

            // The response to this post supplies the salt and server public key that the SRP
            // client needs.
            byte[] infoContent = BinaryPlistConverter.EncodeUserID(ID);
            PostResponse pairSetupResponse = helper.Post("pair-setup-pin", infoContent, infoContent.Length, "application/x-apple-binary-plist");

            AirPlaySRPClient client = new AirPlaySRPClient();
            // Derives the client public key, proof and session key K_bytes from ID, PIN, salt and
            // server key; K_bytes later keys the AES-GCM step.
            client.Process(ID, pinCode, BinaryPlistConverter.DecodeSalt(pairSetupResponse.Content), BinaryPlistConverter.DecodePK(pairSetupResponse.Content));
            infoContent = BinaryPlistConverter.EncodePKAndProof(client.PK, client.Proof);

            pairSetupResponse = helper.Post("pair-setup-pin", infoContent, infoContent.Length, "application/x-apple-binary-plist");

            if (pairSetupResponse == null) { throw new Exception("Proof was rejected by server."); }

            byte[] serverProof = BinaryPlistConverter.DecodeProof(pairSetupResponse.Content);
            if (!client.VerifyServerProof(serverProof))
            {
                throw new Exception("Server Proof not matched");
            }

            byte[] epk;
            byte[] authtag;
            // This random seed is the long-term secret: its Ed25519 public key goes to the
            // receiver, and Verify rebuilds the same pair from it.
            byte[] seed = generateRandom32ByteKey();
            byte[] pk = Chaos.NaCl.Ed25519.PublicKeyFromSeed(seed);
            byte[] encrypted = aesGcmEncrypt(client.K_bytes, pk);

            // GCM output is ciphertext then a 16-byte tag; for the 32-byte key that is 48 bytes,
            // split 32 and 16.
            epk = new byte[encrypted.Length - 16];
            authtag = new byte[16];
            Array.Copy(encrypted, 0, epk, 0, epk.Length);
            Array.Copy(encrypted, epk.Length, authtag, 0, 16);

            infoContent = BinaryPlistConverter.EncodeEPKAndAuthTag(epk, authtag);
            pairSetupResponse = helper.Post("pair-setup-pin", infoContent, infoContent.Length, "application/x-apple-binary-plist");
            if (pairSetupResponse == null) { throw new Exception("The receiver refused the public key."); }

            // The caller must keep this string and pass it to Verify as key.
            return CryptoBytes.ToBase64String(seed);

        }

        public static void Verify(string key, IDeviceVerificationHelper helper)
        {
            // KeyPairFromSeed yields the public key sent during Pair plus the 64-byte signing key
            // sk.
            byte[] seed = CryptoBytes.FromBase64String(key);
            byte[] pk, sk;
            Ed25519.KeyPairFromSeed(out pk, out sk, seed);
            // generate keypair in exchange format
            byte[] cvSeed = generateRandom32ByteKey();

            // create Curve25519 private key
            byte[] privateKey = Curve25519.ClampPrivateKey(cvSeed);

            // create Curve25519 public key from private key
            byte[] publicKey = Curve25519.GetPublicKey(privateKey);

            // The first message is 01 00 00 00, then the 32-byte Curve25519 key, then the 32-byte
            // Ed25519 key.
            const byte EXCHANGE_DO = 0x01;
            const byte EXCHANGE_UNKNOWN = 0x00;
            //PreProccessing Bytes
            byte[] pairVerifyPK = combine(new[] { EXCHANGE_DO, EXCHANGE_UNKNOWN, EXCHANGE_UNKNOWN, EXCHANGE_UNKNOWN },
                                          publicKey, pk);
            PostResponse pairVerifyResponse = helper.Post("pair-verify", pairVerifyPK, pairVerifyPK.Length, "application/octet-stream");
            if (pairVerifyResponse == null)
            {
                throw new System.Exception("Pair-Verify failed.");
            }
 
            // The reply starts with the receiver's 32-byte Curve25519 key; the remaining bytes are
            // its encrypted data.
            byte[] responsePubKey_buffer = new byte[32];
            // A reply shorter than 32 bytes gives a negative length, and this allocation throws.
            byte[] encryptedSignature_buffer = new byte[pairVerifyResponse.Content.Length - 32];
            Array.Copy(pairVerifyResponse.Content, responsePubKey_buffer, 32);
            Array.Copy(pairVerifyResponse.Content, 32, encryptedSignature_buffer, 0, encryptedSignature_buffer.Length);

            // Both sides reach this secret from their own private key and the other's public key;
            // it seeds the AES-CTR key and IV.
            byte[] sharedSecret = Curve25519.GetSharedSecret(privateKey, responsePubKey_buffer);
            // Signs our exchange key followed by the receiver's, 64 bytes in all.
            byte[] signature = Chaos.NaCl.Ed25519.Sign(combine(publicKey, responsePubKey_buffer), sk);

            // The receiver's bytes only advance the keystream; the signature is encrypted with the
            // keystream that follows them.
            byte[] encryptedSignature = aesCtrEncrypt(sharedSecret, encryptedSignature_buffer, signature);


            // Four zero bytes lead the second message: 4 + 64 = 68 bytes.
            byte[] header = new[] { (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00 };
            pairVerifyPK = combine(header, encryptedSignature);
            pairVerifyResponse = helper.Post("pair-verify", pairVerifyPK, pairVerifyPK.Length, "application/octet-stream");
            if(pairVerifyResponse == null)
            {
                throw new System.Exception("Pair-Verify failed.");
            }
        }

        public static bool IsSecurityModeAcceptable(string securityMode)
        {
            return false;
        }
    }
}
