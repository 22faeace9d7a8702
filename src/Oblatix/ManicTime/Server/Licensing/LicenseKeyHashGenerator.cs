namespace Oblatix.ManicTime.Server.Licensing
{
	/// <summary>
	/// Generates a Base64 encoded MD5 hash of a license key.
	/// </summary>
	public static class LicenseKeyHashGenerator
	{
		private static readonly System.Security.Cryptography.HashAlgorithm HashAlgorithm =
			System.Security.Cryptography.MD5.Create();

		public static string GenerateHash(string licenseKey)
		{
			// UTF-8 encoding means the same key text always gives the same hash.
			byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(licenseKey);
			byte[] hashValue = HashAlgorithm.ComputeHash(plainTextBytes);

			// The 16-byte MD5 digest always encodes to a 24-character Base64 string.
			string base64Value = System.Convert.ToBase64String(hashValue);
			return base64Value;
		}
	}
}
