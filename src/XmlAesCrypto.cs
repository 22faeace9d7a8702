/*
 * Encrypts and decrypts XElements with AES, using one key and IV held in static delegates that
 * SetEncryptionKey and SetInitializationVector set. Until both have been called, Encrypt and
 * Decrypt throw InvalidOperationException. Each call builds a fresh Aes instance from those same
 * bytes.
 */
using Microsoft.AspNetCore.DataProtection;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlAesCrypto
{
	private static Func<byte[]>? GetKeyBytes;
	private static Func<byte[]>? GetIV;

	internal static void SetEncryptionKey(byte[] keyBytes)
	{
		GetKeyBytes = () => keyBytes;
	}

	internal static void SetInitializationVector(byte[] iv)
	{
		GetIV = () => iv;
	}

	public static byte[] Encrypt(XElement element)
	{
		if (GetKeyBytes == null || GetIV == null)
		{
			throw new InvalidOperationException($"Keys not initialized. Call SetKeys() to initialize {nameof(GetKeyBytes)} and {nameof(GetIV)}");
		}

		using var aes = Aes.Create();
		using var encryptor = aes.CreateEncryptor(GetKeyBytes(), GetIV());
		using var ms = new MemoryStream();
		using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
		element.Save(cs);
		// FlushFinalBlock writes the padded last block; reading the stream before it would lose
		// the tail of the data.
		cs.FlushFinalBlock();
		ms.Position = 0;
		return ms.ToArray();
	}

	/// <summary>
	/// The key parameter holds the encrypted bytes that Encrypt wrote. A wrong key or IV typically
	/// fails at padding removal or at XML parsing.
	/// </summary>
	public static XElement? Decrypt(byte[] key)
	{
		if (GetKeyBytes == null || GetIV == null)
		{
			throw new InvalidOperationException($"Keys not initialized. Call SetKeys() to initialize {nameof(GetKeyBytes)} and {nameof(GetIV)}");
		}

		using var aes = Aes.Create();
		using var decryptor = aes.CreateDecryptor(GetKeyBytes(), GetIV());
		using var ms = new MemoryStream();
		using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);
		cs.Write(key);
		cs.FlushFinalBlock();
		ms.Position = 0;
		return XElement.Load(ms);
	}
}
