/*
 * AES-GCM sealing for protocol 3.5: the cipher is returned with its 16-byte tag appended, and
 * decrypt gives null when the tag does not check. The work is handed on to the framework's AesGcm.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
	public static class SOLNOTECAesGcm
	{
		private const int									cTagSize									= 16;

		// Returns the cipher followed by the tag; aad may be null.
		public static byte[] encrypt(byte[] key, byte[] nonce, byte[] plain, byte[] aad)
		{
			var result = new byte[plain.Length + cTagSize];
			using (var gcm = new AesGcm(key, cTagSize))
				gcm.Encrypt(nonce, plain, result.AsSpan(0, plain.Length), result.AsSpan(plain.Length), aad);
			return result;
		}

		// Returns the plain bytes, or null when the input is too short or the tag does not check.
		public static byte[] decrypt(byte[] key, byte[] nonce, byte[] cipherAndTag, byte[] aad)
		{
			if (cipherAndTag == null || cipherAndTag.Length < cTagSize) return null;
			var plain = new byte[cipherAndTag.Length - cTagSize];
			try
			{
				using (var gcm = new AesGcm(key, cTagSize))
					gcm.Decrypt(nonce, cipherAndTag.AsSpan(0, plain.Length), cipherAndTag.AsSpan(plain.Length), plain, aad);
				return plain;
			}
			catch (CryptographicException) { return null; }
		}
	}
}
