using System;
using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users
{
	/// <summary>
	/// Where a user comes from: its type and key, and the name it has there.
	/// </summary>
	public interface IUserSource
	{
		int? UserId { get; }
		string UserType { get; }
		string UserKey { get; }
		string Username { get; }
	}

	/// <summary>
	/// A user of the server's own sign-in, with the secrets a request brings. The username is the
	/// e-mail address, and the key is the username in lower case.
	/// </summary>
	public class ManicTimeUser : IUserSource
	{
		public ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret, string? lockSecret, string? passwordResetSecret)
		{
			Username = username;
			DisplayName = displayName;
			Password = password;
			Token = token;
			CookieSecret = cookieSecret;
			LockSecret = lockSecret;
			PasswordResetSecret = passwordResetSecret;
		}

		public int? UserId { get; init; }
		public string UserType => Users.UserType.ManicTime;
		public string UserKey => Username.ToLowerInvariant();
		public string Username { get; }
		public string? DisplayName { get; }
		public string? Password { get; }
		public string? Token { get; }
		public string? CookieSecret { get; }
		public string? LockSecret { get; }
		public string? PasswordResetSecret { get; }
		public DateTime? PasswordResetDate { get; init; }

		public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);
	}

	public class GetOrCreateUserResult
	{
		public GetOrCreateUserResult(ServerUser user)
		{
			User = user;
		}

		private GetOrCreateUserResult(Validation.Error error)
		{
			Error = error;
		}

		public ServerUser? User { get; }

		public Validation.Error? Error { get; }

		public static GetOrCreateUserResult NewError(Validation.Error error) => new(error);
	}
}
