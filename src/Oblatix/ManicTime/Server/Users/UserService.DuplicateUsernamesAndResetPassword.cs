/*
 * Renames Windows users who share a username, ignoring case: one user is kept and the rest get an
 * _old suffix. Also resets a password when the caller presents the stored reset secret. Both
 * methods read users from _userDatabase and save the changed copies that ServerUser methods
 * return. Secrets are compared through SecretsEqual, which compares bytes in fixed time.
 */
#nullable enable
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Logging;


namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{
			using var profile = Profiler.Task("UserService.RenameDuplicateUsernames");
			var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

			// Only Windows users are grouped, and the grouping ignores case, so "Ann" and "ann"
			// count as duplicates; only groups of two or more remain.
			var duplicateUsernamesByUsername = allUsers
				.Where(user => user.UserType == UserType.Windows)
				.GroupBy(user => user.Username, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(userGroup => userGroup.Key, userGroup => userGroup.ToArray())
				.Where(usernameEntry => usernameEntry.Value.Length > 1);

			foreach (var (username, users) in duplicateUsernamesByUsername)
			{
				// The directory lookup happens only when the authentication type is Windows;
				// otherwise windowsUser stays null.
				var windowsUser = _globalAppSettings.GetSnapshot(allowLiveSettings: false).AuthenticationType() == "Windows"
					? _windowsUserFinder.Find(_multitenancySettings.Domain, username)
					: null;

				// The kept user is the one whose key matches the directory account. When there is
				// no lookup or no match, the first user of the group is kept.
				var activeUser = windowsUser is not null ? users.SingleOrDefault(user => user.UserKey == windowsUser.UserKey) ?? users[0] : users[0];

				var i = 0;
				foreach (var user in users.Where(user => user != activeUser))
				{
					// Example: in a group of three, the two users not kept become ann_old and
					// ann_old1, each built from that user's own casing.
					var renamedUsername = $"{user.Username}_old{(i == 0 ? "" : i.ToString())}";
					await _userDatabase.SaveAsync(user.Update(renamedUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
					ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {renamedUsername}.");
					i = i + 1;
				}
			}
		}

		/// <inheritdoc/>
		public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var profile = Profiler.Task("UserService.ResetPasswordAsync");
			// All four values are required, and an empty string counts as missing.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
			{
				throw new ArgumentException("ResetPassword arguments are missing.");
			}

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();
			// A missing user, a user with no pending reset and a wrong secret all give the same
			// null result. SingleOrDefault throws if several users match.
			if (user is null || user.PasswordResetSecret is null || !SecretsEqual(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
			{
				return null;
			}

			// The password is stored hashed, while the token and the cookie secret are stored
			// encrypted.
			var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
			var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
			var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
			var newUser = user.ResetPassword(hashedPassword, token, cookieSecret);
			return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Two nulls are equal and a single null is not. Otherwise the UTF-8 bytes are compared
		/// with FixedTimeEquals, which returns false when the lengths differ and takes the same
		/// time for equal-length input whatever the contents.
		/// </summary>
		private static bool SecretsEqual(string? expected, string? actual)
		{
			if (expected is null || actual is null)
			{
				return expected == actual;
			}

			return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
		}
	}
}
