/*
 * Runs the client side of an SRP-6 login over the RFC 5054 2048-bit group with SHA-1. The
 * constructor fixes the group, digest and random source. A single Process call takes the user ID,
 * password, salt and server public key, and derives the private value a, the public value A, the
 * shared secret S, a 40-byte session key K and the proofs M1 and M2. CalculateK, calculateM1 and
 * calculateM2 share one digest, and each reads the result of the one before. Proof, PK and K_bytes
 * return null until Process succeeds, and a failure sets IsErrorState, which blocks all later use.
 */
using System;
using System.Text;
using System.Diagnostics;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace Renrilin
{
	/// <summary>
	/// One instance serves one exchange; after Process has run, whether it succeeded or not, it
	/// cannot be run again.
	/// </summary>
	class AirPlaySRPClient
	{
		public bool IsErrorState { get; private set; }

		private BigInteger N;		// Large Safe Prime
		private BigInteger g;		// Group Generator
		private byte[] s;		// Salt
		private BigInteger S;		// Shared session key, secret
		private BigInteger P;		// Password
		private BigInteger I;		// User ID
		private BigInteger A;		// A = (g^a % N)
		private BigInteger B;		// B = (k*v + g^b % N)
		private BigInteger a;		// private value a
		private BigInteger K;		// session key derived from S
		private BigInteger x;		// private key
		private BigInteger u;		// scrambler, hash of pub keys
		private BigInteger M1;		// client proof
		private BigInteger M2;		// server proof
		private BigInteger k;		// k
		private IDigest digest;
		private SecureRandom random;

		private bool _isProcessed;

		public AirPlaySRPClient()
		{
			IsErrorState = false;

			try
			{
				N = Srp6StandardGroups.rfc5054_2048.N;
				g = Srp6StandardGroups.rfc5054_2048.G;
				digest = new Sha1Digest();
				random = new SecureRandom();
			}
			catch (Exception e)
			{
				IsErrorState = true;
				throw e;
			}

			_isProcessed = false;
		}


		/// <summary>
		/// The flag is set before the inputs are checked, so a rejected call also uses up the
		/// instance. Callers send PK and Proof to the server, then pass the server's reply to
		/// VerifyServerProof.
		/// </summary>
		public bool Process(string UserID, string password, byte[] salt, byte[] serverPK)
		{
			if (IsErrorState || _isProcessed)
			{
				return false;
			}

			_isProcessed = true;

			try
			{
				// Null or empty input of any kind sets the error state rather than throwing.
				if (UserID == null || password == null || salt == null || serverPK == null ||
					UserID.Length == 0 || password.Length == 0 || salt.Length == 0 || serverPK.Length == 0)
				{
					IsErrorState = true;
					return false;
				}

				I = new BigInteger(Encoding.UTF8.GetBytes(UserID));
				P = new BigInteger(Encoding.UTF8.GetBytes(password));
				s = salt;
				// B is read as unsigned so a leading byte of 0x80 or more is not taken as
				// negative; the salt is kept as its bytes, leading zeros and all, for M1.
				B = new BigInteger(1, serverPK);

				//x = SHA1(s | SHA1(I | ":" | P))
				x = Srp6Utilities.CalculateX(digest, N, salt, Encoding.UTF8.GetBytes(UserID), Encoding.UTF8.GetBytes(password));

				digest.Reset();
				a = Srp6Utilities.GeneratePrivateValue(digest, N, g, random);

				digest.Reset();
				A = g.ModPow(a, N);

	            // k is hashed on the digest that was just reset, and the reset that follows clears
	            // it again before u is hashed.
	            k = Srp6Utilities.CalculateK(digest, N, g);

	            digest.Reset();
	            u = Srp6Utilities.CalculateU(digest, N, A, B);

	            digest.Reset();
	            // aux is the exponent a + u*x, and kgx is k*g^x mod N, so S = (B - k*g^x)^(a +
	            // u*x) mod N. ModPow returns a value in [0, N) even when B - kgx is negative.
	            BigInteger aux = u.Multiply(x).Add(a);

	            BigInteger kgx = g.ModPow(x, N).Multiply(k);
	            S = B.Subtract(kgx).ModPow(aux, N);

				// The order is required: M1 hashes K, and M2 hashes both M1 and K.
				CalculateK();
				calculateM1();
				calculateM2();
			}
			catch (Exception e)
			{
				// Errors from the library, such as an invalid B, are turned into a false return
				// with the error state set.
				IsErrorState = true;
				return false;
			}

			return true;
		}


		// K = SHA1(S | 00000000) | SHA1(S | 00000001)
		private void CalculateK() {
			// S is taken without padding, so its byte length depends on its value.
			byte[] S_bytes = BigIntegers.AsUnsignedByteArray(S);

			// DoFinal resets the digest, so hash2 starts from a clean state and hashes S again
			// with counter 1.
			byte[] hash1 = new byte[digest.GetDigestSize()];
			digest.BlockUpdate(S_bytes, 0, S_bytes.Length);
			digest.BlockUpdate(new byte[] { 0, 0, 0, 0 }, 0, 4);
			digest.DoFinal(hash1, 0);

			byte[] hash2 = new byte[digest.GetDigestSize()];
			digest.BlockUpdate(S_bytes, 0, S_bytes.Length);

			digest.BlockUpdate(new byte[] { 0, 0, 0, 1 }, 0, 4);

			digest.DoFinal(hash2, 0);

			// Two 20-byte SHA-1 outputs joined give the 40-byte K.
			byte[] array = new byte[hash1.Length + hash2.Length];
			System.Buffer.BlockCopy(hash1, 0, array, 0, hash1.Length);
			System.Buffer.BlockCopy(hash2, 0, array, hash1.Length, hash2.Length);
			// Read unsigned, and written back at the full 40 bytes, so K's bytes stay the hash's.
			K = new BigInteger(1, array);
		}

		private void calculateM1() {
			byte[] n_bytes = BigIntegers.AsUnsignedByteArray(N);
			byte[] g_bytes = BigIntegers.AsUnsignedByteArray(g);
			// K is padded to 40 bytes so that a hash beginning with zero bytes still gives 40
			// bytes here.
			byte[] k_bytes = BigIntegers.AsUnsignedByteArray(2 * digest.GetDigestSize(), K);
			byte[] a_bytes = BigIntegers.AsUnsignedByteArray(A);
			byte[] b_bytes = BigIntegers.AsUnsignedByteArray(B);
			byte[] s_bytes = s;
			byte[] I_bytes = BigIntegers.AsUnsignedByteArray(I);

			// The three hashes run one after another on the shared digest, and each DoFinal clears
			// it for the next.
			byte[] N_Hash = new byte[digest.GetDigestSize()];
			digest.BlockUpdate(n_bytes, 0, n_bytes.Length);
			digest.DoFinal(N_Hash, 0);

			byte[] g_Hash = new byte[digest.GetDigestSize()];
			digest.BlockUpdate(g_bytes, 0, g_bytes.Length);
			digest.DoFinal(g_Hash, 0);

			byte[] I_Hash = new byte[digest.GetDigestSize()];
			digest.BlockUpdate(I_bytes, 0, I_bytes.Length);
			digest.DoFinal(I_Hash, 0);

			//SHA1( SHA1(N) xor SHA1(g) | SHA1(I) | s | A | B | K )
			byte[] N_xor_G = xor(N_Hash, g_Hash);

			digest.BlockUpdate(N_xor_G, 0, N_xor_G.Length);
			digest.BlockUpdate(I_Hash, 0, I_Hash.Length);
			digest.BlockUpdate(s_bytes, 0, s_bytes.Length);
			digest.BlockUpdate(a_bytes, 0, a_bytes.Length);
			digest.BlockUpdate(b_bytes, 0, b_bytes.Length);
			digest.BlockUpdate(k_bytes, 0, k_bytes.Length);

			byte[] hash = new byte[digest.GetDigestSize()];
			digest.DoFinal(hash, 0);
			// Read unsigned; Proof and M2 write it back at the digest's full 20 bytes.
			M1 = new BigInteger(1, hash);
		}

		// M2 = SHA1( A | M1 | K )
		private void calculateM2() {
			byte[] a_bytes = BigIntegers.AsUnsignedByteArray(A);
			// M1 is padded to the 20-byte digest size, matching what Proof sends.
			byte[] m1_bytes = BigIntegers.AsUnsignedByteArray(digest.GetDigestSize(), M1);
			byte[] k_bytes = BigIntegers.AsUnsignedByteArray(2 * digest.GetDigestSize(), K);


			digest.BlockUpdate(a_bytes, 0, a_bytes.Length);
			digest.BlockUpdate(m1_bytes, 0, m1_bytes.Length);
			digest.BlockUpdate(k_bytes, 0, k_bytes.Length);


			byte[] hash = new byte[digest.GetDigestSize()];
			digest.DoFinal(hash, 0);

			M2 = new BigInteger(hash);
		}

		/// <summary>
		/// Returns an array as long as b1, so b2 must be at least that long. Here both are 20-byte
		/// digests.
		/// </summary>
		private byte[] xor(byte[] b1, byte[] b2)
		{
			byte[] newData = new byte[b1.Length];
			for (int i = 0; i < b1.Length; i++)
			{
				newData[i] = (byte)(b1[i] ^ b2[i]);
			}
			return newData;
		}

		/// <summary>
		/// Returns false before Process or after an error. Both proof and M2 are read as signed
		/// big-endian integers, so their numeric values are compared, not their bytes.
		/// </summary>
		public bool VerifyServerProof(byte[] proof)
		{
			if (IsErrorState || !_isProcessed || proof == null || proof.Length == 0)
			{
				return false;
			}

			BigInteger ProofBigInt = new BigInteger(proof);
			if (ProofBigInt.CompareTo(M2) == 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// M1 as exactly 20 bytes, the client proof sent to the server.
		/// </summary>
		public byte[] Proof
		{
			get
			{
				if (IsErrorState || !_isProcessed)
				{
					return null;
				}

				return BigIntegers.AsUnsignedByteArray(digest.GetDigestSize(), M1);
			}
		}

		/// <summary>
		/// The 40-byte session key K.
		/// </summary>
		public byte[] K_bytes
		{
			get
			{
				if (IsErrorState || !_isProcessed)
				{
					return null;
				}

				return BigIntegers.AsUnsignedByteArray(2 * digest.GetDigestSize(), K);
			}
		}

		/// <summary>
		/// A without padding; its length varies with its value, at most 256 bytes for this group.
		/// </summary>
		public byte[] PK
		{
			get
			{
				if (IsErrorState || !_isProcessed)
				{
					return null;
				}

				return BigIntegers.AsUnsignedByteArray(A);
			}
		}

	} //end class
}
