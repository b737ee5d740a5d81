/*
 * Builds and reads the binary property lists used in the PIN pairing steps. Each encoder puts
 * named byte arrays or strings into a dictionary and writes it in binary form. Each decoder parses
 * a dictionary and returns the data stored under one key.
 */
using System;
using System.Diagnostics;
using System.IO;
using Claunia.PropertyList;

namespace Renrilin
{
	class BinaryPlistConverter
	{
		/// <summary>
		/// Writes {"method": "pin", "user": UserID}. Returns null for a null user, or after logging
		/// any serialization error.
		/// </summary>
		public static byte[] EncodeUserID(string UserID)
		{
			if (UserID == null)
			{
				return null;
			}

			try
			{
				NSDictionary dict = new NSDictionary();
				dict.Add("method", "pin");
				dict.Add("user", UserID);

				MemoryStream ms = new MemoryStream();
				PropertyListParser.SaveAsBinary(dict, ms);

				return ms.ToArray();
			}
			catch (Exception ex)
			{
				Trace.TraceError("Error in CreateBPListForUserIDRequest" + ex.ToString());
			}

			return null;
		}

		/// <summary>
		/// None of the decoders catches errors: a root that is not a dictionary, or a value that is
		/// not data, throws InvalidCastException.
		/// </summary>
		public static byte[] DecodePK(byte[] buf)
		{
			NSDictionary dict = (NSDictionary)PropertyListParser.Parse(buf);
			NSData serverPKData = (NSData)dict.ObjectForKey("pk");
			return serverPKData.Bytes;
		}

		public static byte[] DecodeSalt(byte[] buf) {
			NSDictionary dict = (NSDictionary)PropertyListParser.Parse(buf);
			NSData serverSaltData = (NSData)dict.ObjectForKey("salt");
			return serverSaltData.Bytes;
		}

		public static byte[] DecodeProof(byte[] buf)
		{
			NSDictionary dict = (NSDictionary)PropertyListParser.Parse(buf);
			NSData serverProofData = (NSData)dict.ObjectForKey("proof");
			return serverProofData.Bytes;
		}

		/// <summary>
		/// Stores the client public key and proof under "pk" and "proof", the names DecodePK and
		/// DecodeProof read.
		/// </summary>
		public static byte[] EncodePKAndProof(byte[] pk, byte[] proof)
		{
			NSDictionary dict = new NSDictionary();
			dict.Add("pk", NSObject.Wrap(pk));
			dict.Add("proof", NSObject.Wrap(proof));

			MemoryStream ms = new MemoryStream();
			PropertyListParser.SaveAsBinary(dict, ms);

			return ms.ToArray();
		}

		public static byte[] EncodeEPKAndAuthTag(byte[] epk, byte[] authTag)
		{
			NSDictionary dict = new NSDictionary();
			dict.Add("epk", NSObject.Wrap(epk));
			dict.Add("authTag", NSObject.Wrap(authTag));

			MemoryStream ms = new MemoryStream();
			PropertyListParser.SaveAsBinary(dict, ms);

			return ms.ToArray();
		}

	} //end class
}
