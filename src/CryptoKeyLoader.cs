/*
 * Hands fixed key and IV bytes to the two cipher classes. Plain strings become bytes by casting
 * each char, which keeps its low eight bits; the other values are decoded from base64.
 */
using System;
using System.Linq;

internal static class CryptoKeyLoader
{
	internal static void ApplyKeyMaterial()
	{
		string keyText = "NZvPiseTwtFDfvvqTmS5ikf9";
		TripleDesCipher.SetKey(keyText.Select(c => (byte)c).ToArray());
		XmlAesCrypto.SetEncryptionKey(Convert.FromBase64String("U0TLocwQtfUBmXuCrfZqbJusn9fXaAgf7OYnk1YuIdA="));
	}

	internal static void ApplyIvMaterial()
	{
		string ivText = "v5W4slqI";
		TripleDesCipher.SetIv(ivText.Select(c => (byte)c).ToArray());
		XmlAesCrypto.SetInitializationVector(Convert.FromBase64String("M/LRHMkpL/w/TXZvvgjy8g=="));
	}
}
