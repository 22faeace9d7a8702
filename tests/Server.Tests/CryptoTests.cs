/*
 * Tests the license-key format and the ciphers. The ciphers keep their key material in static
 * fields, which CryptoKeyLoader fills. The cipher tests load that material first. One test clears
 * it by reflection and reloads it afterwards. That clearing changes state for the whole process,
 * so the assembly attribute below turns off parallel test runs and no other test sees the keys
 * missing.
 */
using System.Reflection;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

public class LicenseKeyTests
{
	[Fact]
	public void FullKeyRoundTripsThroughTheSeparatorWithPartsTrimmed()
	{
		var key = LicenseKey.CreateFromParts("  Holder ", " ABC-123 ");

		var parsed = LicenseKey.Parse(key.Serialize());

		Assert.Equal(LicenseKeyKind.Full, parsed!.Kind);
		Assert.Equal("Holder", parsed.Primary);
		Assert.Equal("ABC-123", parsed.Secondary);
		Assert.Equal(key, parsed);
	}

	[Fact]
	public void FreeKeyBlankTextAndPartlessFullKey()
	{
		Assert.Same(LicenseKey.Empty, LicenseKey.Parse(LicenseKey.Empty.Serialize()));
		Assert.Null(LicenseKey.Parse("  "));
		Assert.Null(LicenseKey.Parse(null));
		// A blank second part makes the key serialize to the empty string, even though the first
		// part is set.
		Assert.Equal(string.Empty, LicenseKey.CreateFromParts("Holder", " ").Serialize());
	}
}

public class CipherTests
{
	[Fact]
	public void TripleDesAndAesRoundTripWithTheLoadedKeys()
	{
		CryptoKeyLoader.ApplyKeyMaterial();
		CryptoKeyLoader.ApplyIvMaterial();

		var encrypted = TripleDesCipher.Encrypt("secret text");
		Assert.NotEqual("secret text", encrypted);
		Assert.Equal("secret text", TripleDesCipher.Decrypt(encrypted));

		var element = new XElement("key", new XAttribute("id", "1"), "payload");
		// The elements are compared by their text form, because XElement has no value equality.
		Assert.Equal(element.ToString(), XmlAesCrypto.Decrypt(XmlAesCrypto.Encrypt(element))!.ToString());
	}

	[Fact]
	public void HexTextDecodesEachDigitPairToOneByte()
	{
		Assert.Equal(new byte[] { 0x0A, 0xFF, 0x3C }, AlphabetDecoder.DecodeToBytes("0aFF3c"));
	}

	[Fact]
	public void CiphersRefuseToWorkBeforeKeysAreSet()
	{
		var tripleDesKey = typeof(TripleDesCipher).GetField("_getKey", BindingFlags.NonPublic | BindingFlags.Static)!;
		var aesKey = typeof(XmlAesCrypto).GetField("GetKeyBytes", BindingFlags.NonPublic | BindingFlags.Static)!;
		// With both static key fields set to null, the ciphers throw InvalidOperationException.
		// The finally block reloads the key material so later tests still work.
		tripleDesKey.SetValue(null, null);
		aesKey.SetValue(null, null);
		try
		{
			Assert.Throws<InvalidOperationException>(() => TripleDesCipher.Encrypt("x"));
			Assert.Throws<InvalidOperationException>(() => XmlAesCrypto.Encrypt(new XElement("key")));
		}
		finally
		{
			CryptoKeyLoader.ApplyKeyMaterial();
		}
	}
}
