using System;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.Users
{
	/// <summary>
	/// A user as the server stores it. Secrets (token, cookie, lock and reset secrets) are kept
	/// TripleDES-encrypted and the password hashed. The methods that return a user return a changed
	/// copy; the stored user changes only when the copy is saved.
	/// </summary>
	public record ServerUser
	{
		public const int MaxAccessFailedCount = 5;

		[JsonConstructor]
		private ServerUser()
		{
		}

		public ServerUser(string username, int? userId, TokenGenerator browserAndApiTokenGenerator)
		{
			Username = username;
			UserKey = username.ToLowerInvariant();
			UserId = userId ?? 0;
			Token = TripleDesCipher.Encrypt(browserAndApiTokenGenerator.Generate());
			CookieSecret = TripleDesCipher.Encrypt(browserAndApiTokenGenerator.Generate());
		}

		public int UserId { get; init; }
		public string UserType { get; init; } = Users.UserType.ManicTime;
		public string UserKey { get; init; } = "";
		public string Username { get; init; } = "";
		public string? DisplayName { get; init; }
		public string? FullName { get; set; }
		public string? Email { get; set; }
		public bool IsEnabled { get; set; } = true;
		public string? Password { get; init; }
		public string? Token { get; init; }
		public string? CookieSecret { get; init; }
		[JsonProperty]
		public string? LockSecret { get; private set; }
		public string? PasswordResetSecret { get; init; }
		public DateTime? PasswordResetDate { get; init; }
		public string? MailError { get; init; }
		[JsonProperty]
		public int AccessFailedCount { get; private set; }
		public int? PrimaryTeamId { get; set; }
		public bool Archived { get; init; }
		public bool Deleted { get; init; }

		public ServerUser Update(string username, string? displayName, string userKey) => this with { Username = username, DisplayName = displayName, UserKey = userKey };

		public ServerUser Update(string username, string? displayName, string userKey, string? email) => Update(username, displayName, userKey) with { Email = email };

		/// <summary>
		/// Replaces the password, token and cookie secret, and ends any password reset.
		/// </summary>
		public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
			RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

		public ServerUser ResetPassword(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

		public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
			this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

		public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

		public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

		public ServerUser Deactivate() => this with { Archived = true };

		public ServerUser Delete() => this with { Deleted = true };

		/// <summary>
		/// Locks the account with a new lock secret, so the user can't sign in until unlocked.
		/// </summary>
		public void LockAccount()
		{
			AccessFailedCount = MaxAccessFailedCount;
			LockSecret = TripleDesCipher.Encrypt(new TokenGenerator().Generate());
		}

		public void ResetAccessFailedCount()
		{
			AccessFailedCount = 0;
			LockSecret = null;
		}

		public bool CanUpdateWithActiveDirectory() => UserType == Users.UserType.Windows && !Deleted;

		/// <summary>
		/// A machine's own account ("MACHINE\name") or a built-in service account.
		/// </summary>
		public bool IsLocalOrServiceAccount(string machineName) =>
			Username.StartsWith(machineName + "\\", StringComparison.OrdinalIgnoreCase)
			|| Username.StartsWith("NT AUTHORITY\\", StringComparison.OrdinalIgnoreCase);
	}

	public static class UserType
	{
		public const string ManicTime = "ManicTime";
		public const string Windows = "Windows";
	}

	public class UserNotFoundException : Exception
	{
		public UserNotFoundException() : base("User not found.")
		{
		}
	}

	public enum ServerUserOperation
	{
		ReportUsage,
		EditUser,
		DeleteUser,
		ChangePassword,
		ResetPassword,
		LockUser,
		UnlockUser
	}
}
