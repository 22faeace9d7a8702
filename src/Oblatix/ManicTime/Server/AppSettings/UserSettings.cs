using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Validation.ValidationErrors;

namespace Oblatix.ManicTime.Server.AppSettings
{
	/// <summary>
	/// The rules a user must meet to be saved: a username, not taken by another user of its type.
	/// </summary>
	public class EditUserSettings
	{
		public async Task<ValidationError?> ValidateAsync(ServerUser user, IMultitenancySettings multitenancySettings, IUserDatabase userDatabase, CancellationToken cancellationToken)
		{
			if (string.IsNullOrWhiteSpace(user.Username))
			{
				return new ValidationError("the username is empty");
			}
			var sameKey = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(user.UserType, user.UserKey), cancellationToken).ConfigureAwait(false);
			return sameKey.Any(a => a.UserId != user.UserId) ? new ValidationError($"the username {user.Username} is taken") : null;
		}
	}

	public static class UserSettingsExtensions
	{
		extension(GlobalAppSettings appSettings)
		{
			public EditUserSettings EditUserSettings => new();

			/// <summary>
			/// The setting "defaultTimeZoneId", this machine's time zone by default.
			/// </summary>
			public string DefaultTimeZoneId => appSettings.GetSnapshot().Get<string>("defaultTimeZoneId") ?? TimeZoneInfo.Local.Id;
		}
	}
}
