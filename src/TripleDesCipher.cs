/*
 * Encrypts and decrypts strings with Triple DES using a key and IV set beforehand. Plaintext is
 * UTF-8 and ciphertext is base64. Each call creates a new provider and transform, and both
 * operations throw until both SetKey and SetIv have been called.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
	/// <summary>
	/// Each setter stores a closure over the caller's array, so changes made to that array later
	/// show up in later calls.
	/// </summary>
	private static Func<byte[]> _getKey;
	private static Func<byte[]> _getIV;
	internal static void SetKey(byte[] key)
	{
		_getKey = () => key;
	}
	internal static void SetIv(byte[] iv)
	{
		_getIV = () => iv;
	}
	internal static string Encrypt(string data)
	{
		CheckKeys();
		using (var provider = TripleDES.Create())
		using (var transform = provider.CreateEncryptor(_getKey(), _getIV()))
		{
			var inputBytes = Encoding.UTF8.GetBytes(data);
			var outputBytes = transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
			return Convert.ToBase64String(outputBytes);
		}
	}
	internal static string Decrypt(string data)
	{
		CheckKeys();
		using (var provider = TripleDES.Create())
		using (var transform = provider.CreateDecryptor(_getKey(), _getIV()))
		{
			// Malformed base64 throws here, before any decryption takes place.
			var inputBytes = Convert.FromBase64String(data);
			var outputBytes = transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
			return Encoding.UTF8.GetString(outputBytes);
		}
	}

	private static void CheckKeys()
	{
		if (_getKey == null || _getIV == null)
		{
			throw new InvalidOperationException("TripleDES data provider has not been initialized.");
		}
	}
}
