using System;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security
{
	/// <summary>
	/// Hashes passwords with PBKDF2 (SHA-256) and a random salt: "iterations.salt.hash", Base64.
	/// </summary>
	public class PasswordHasher
	{
		private const int Iterations = 100_000;

		public string HashPassword(string password)
		{
			var salt = RandomNumberGenerator.GetBytes(16);
			var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
			return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
		}
	}

	/// <summary>
	/// Random tokens and secrets: 32 random bytes, Base64 URL-encoded.
	/// </summary>
	public class TokenGenerator
	{
		public string Generate() => Microsoft.AspNetCore.WebUtilities.Base64UrlTextEncoder.Encode(RandomNumberGenerator.GetBytes(32));
	}
}
