using System;
using System.Linq;

internal static class CryptoKeyLoader
{
	internal static void ApplyKeyMaterial()
	{
		string keyText = "TRIPLE_DES_KEY_PLACEHOLDER";
		TripleDesCipher.SetKey(keyText.Select(c => (byte)c).ToArray());
		XmlAesCrypto.SetEncryptionKey(Convert.FromBase64String("AES_KEY_PLACEHOLDER"));
	}

	internal static void ApplyIvMaterial()
	{
		string ivText = "TRIPLE_DES_IV_PLACEHOLDER";
		TripleDesCipher.SetIv(ivText.Select(c => (byte)c).ToArray());
		XmlAesCrypto.SetInitializationVector(Convert.FromBase64String("AES_IV_PLACEHOLDER"));
	}
}
