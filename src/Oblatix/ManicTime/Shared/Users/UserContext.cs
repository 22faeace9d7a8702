using System;
using System.Linq;
using System.Threading;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users
{
	/// <summary>
	/// Who the current work is done for: the user, what it may do, and its settings scopes. With
	/// multitenancy a user's settings scope is its tenant.
	/// </summary>
	public record UserContext(ServerUser? User, AuthorizationToken Token, SettingsScope[] SettingsScopes, string? TimeZoneId = null)
	{
		private static readonly AsyncLocal<UserContext?> CurrentContext = new();

		public static UserContext? Current
		{
			get => CurrentContext.Value;
			internal set => CurrentContext.Value = value;
		}

		/// <summary>
		/// The tenant that tenant-wide data of the current work belongs to; empty for the whole server.
		/// </summary>
		public static string Tenant => string.Join(",", (Current?.SettingsScopes ?? []).Select(a => a.Key));
	}

	public interface IUserContextScopeFactory
	{
		UserContextScope CreateElevated();

		UserContextScope Create(UserContext userContext);
	}

	public class UserContextScopeFactory : IUserContextScopeFactory
	{
		public UserContextScope CreateElevated() => Create(new UserContext(null, AuthorizationToken.Elevated, []));

		public UserContextScope Create(UserContext userContext) => new(userContext);
	}

	/// <summary>
	/// Makes a user context the current one until disposed, then brings back the one before.
	/// </summary>
	public sealed class UserContextScope : IDisposable
	{
		private readonly UserContext? _previous = UserContext.Current;
		private readonly UserContext _userContext;

		public UserContextScope(UserContext userContext)
		{
			_userContext = userContext;
			UserContext.Current = userContext;
		}

		public UserContext CreateUserContext(string timeZoneId) => _userContext with { TimeZoneId = timeZoneId };

		public void Dispose() => UserContext.Current = _previous;
	}
}
