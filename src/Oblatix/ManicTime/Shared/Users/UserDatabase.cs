/*
 * Keeps users as documents and filters them in memory with UserDatabaseQuery, which every list
 * read goes through, while lookups by id read one document directly. Saving assigns new ids under
 * a lock, and each delete removes a single document from one collection. A cleanup removes
 * screenshot settings whose key matches no remaining user. The batch rename goes to the SQL
 * database instead of the document store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Users
{
	/// <summary>
	/// Which users a read takes. All includes archived users and leaves out users marked deleted.
	/// </summary>
	public record UserDatabaseQuery
	{
		public static readonly UserDatabaseQuery All = new();

		/// <summary>
		/// Null means any id, and an empty array matches no user.
		/// </summary>
		public int[]? UserIds { get; init; }
		/// <summary>
		/// Both parts are compared with ordinal, case-sensitive equality.
		/// </summary>
		public (string UserType, string UserKey)? UserTypeAndKey { get; init; }
		public bool IncludeArchived { get; init; } = true;
		public bool IncludeMarkedAsDeleted { get; init; }

		/// <summary>
		/// Returns a changed copy; the query it is called on, All included, stays the same.
		/// </summary>
		public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

		public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserTypeAndKey = (userType, userKey) };

		public bool Matches(ServerUser user) =>
			(UserIds == null || UserIds.Contains(user.UserId))
			&& (UserTypeAndKey == null || (user.UserType == UserTypeAndKey.Value.UserType && user.UserKey == UserTypeAndKey.Value.UserKey))
			&& (IncludeArchived || !user.Archived)
			&& (IncludeMarkedAsDeleted || !user.Deleted);
	}

	public interface IUserDatabase
	{
		Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
		Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
		Task<ServerUser[]> GetUsersAsync(string timeZoneId, DateTime utcNow, CancellationToken cancellationToken);
		Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int? userId);
		Task<ServerUser?> TryGetAsync(int userId, CancellationToken cancellationToken);
		Task<ServerUser?> TryGetAsync(string username, CancellationToken cancellationToken);
		Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
		Task<ServerUser> CreateAsync(ServerUser user, CancellationToken cancellationToken);
		Task<ServerUser> AssignAsync(ServerUser user, CancellationToken cancellationToken);
		Task DeleteAsync(int userId, CancellationToken cancellationToken);
		Task DeleteSynchronizationPackagesStartedByLocalDatabaseUserAsync(int userId, CancellationToken cancellationToken);
		Task DeleteScreenshotSettingsByUserIdAsync(int userId, CancellationToken cancellationToken);
		Task DeleteScreenshotSettingsForMissingUsersAsync(CancellationToken cancellationToken);
		Task BatchRenameAsync(StringBuilder values, List<SqlParameter> parameters, CancellationToken cancellationToken);
	}

	/// <summary>
	/// GetUserIdsAsync builds its set from GetAllUsersAsync, so archived users are in it and users
	/// marked deleted are not.
	/// </summary>
	public static class UserDatabaseExtensions
	{
		/// <summary>
		/// The ids of the users that are stored and not marked deleted.
		/// </summary>
		public static async Task<HashSet<int>> GetUserIdsAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken) =>
			(await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Select(a => a.UserId).ToHashSet();
	}

	/// <summary>
	/// Users kept in the document store, one document a user, keyed by user id. Per-user
	/// synchronization packages and screenshot settings are documents of their own, keyed by user id.
	/// </summary>
	public class UserDatabase : IUserDatabase
	{
		public const string SynchronizationPackages = "SynchronizationPackages";
		public const string ScreenshotSettings = "ScreenshotSettings";

		private readonly DocumentDatabase _documentDatabase;
		/// <summary>
		/// Lets only one SaveAsync at a time pick an id and write, so two new users saved together
		/// cannot get the same id. It guards only saves made through this instance.
		/// </summary>
		private readonly SemaphoreSlim _saveLock = new(1, 1);

		public UserDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
		}

		/// <summary>
		/// Loads every user document and filters in memory, so each query costs a full read of the
		/// collection.
		/// </summary>
		public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
			(await _documentDatabase.GetAllAsync<ServerUser>(DocumentCollections.Users, cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();

		public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

		/// <summary>
		/// The users as they are now; the time zone and time are those of the caller's day.
		/// </summary>
		public Task<ServerUser[]> GetUsersAsync(string timeZoneId, DateTime utcNow, CancellationToken cancellationToken) => GetAllUsersAsync(cancellationToken);

		/// <summary>
		/// The user with the id, if there is one; none for no id.
		/// </summary>
		public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int? userId) => GetAsync(UserDatabaseQuery.All.WithUserIds(userId is int id ? [id] : []), cancellationToken);

		/// <summary>
		/// Reads the document directly without the query filter, so it also returns users marked
		/// deleted.
		/// </summary>
		public Task<ServerUser?> TryGetAsync(int userId, CancellationToken cancellationToken) =>
			_documentDatabase.GetAsync<ServerUser>(DocumentCollections.Users, userId.ToString(), cancellationToken);

		/// <summary>
		/// Matches user names ignoring case, among users not marked deleted. If two match, the
		/// first one returned wins.
		/// </summary>
		public async Task<ServerUser?> TryGetAsync(string username, CancellationToken cancellationToken) =>
			(await GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// A user without an id gets the next free one.
		/// </summary>
		public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
		{
			// The wait sits outside try, so a wait cancelled before the lock is taken does not
			// release a lock it never held.
			await _saveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				// Zero marks a new user; any other id overwrites the stored user with that id.
				if (user.UserId == 0)
				{
					// Every document id must parse as an int, or int.Parse throws and nothing is
					// saved.
					var ids = await _documentDatabase.GetMetadataAsync(DocumentCollections.Users, DocumentQuery.All, cancellationToken).Select(a => int.Parse(a.Id)).ToArrayAsync(cancellationToken).ConfigureAwait(false);
					// Ids 1, 2 and 7 give 8. An empty collection gives DefaultIfEmpty's 0, so the
					// first user gets 1.
					user = user with { UserId = ids.DefaultIfEmpty().Max() + 1 };
				}
				await _documentDatabase.SaveAsync(DocumentCollections.Users, user.UserId.ToString(), user, cancellationToken).ConfigureAwait(false);
				return user;
			}
			finally
			{
				_saveLock.Release();
			}
		}

		public Task<ServerUser> CreateAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

		public Task<ServerUser> AssignAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

		/// <summary>
		/// Removes only the user document; synchronization packages and screenshot settings have
		/// their own delete methods.
		/// </summary>
		public Task DeleteAsync(int userId, CancellationToken cancellationToken) =>
			_documentDatabase.DeleteAsync(DocumentCollections.Users, userId.ToString(), cancellationToken);

		public Task DeleteSynchronizationPackagesStartedByLocalDatabaseUserAsync(int userId, CancellationToken cancellationToken) =>
			_documentDatabase.DeleteAsync(SynchronizationPackages, userId.ToString(), cancellationToken);

		public Task DeleteScreenshotSettingsByUserIdAsync(int userId, CancellationToken cancellationToken) =>
			_documentDatabase.DeleteAsync(ScreenshotSettings, userId.ToString(), cancellationToken);

		public async Task DeleteScreenshotSettingsForMissingUsersAsync(CancellationToken cancellationToken)
		{
			// Document keys are compared with the user ids written as decimal strings. Users
			// marked deleted are not in the set, so their settings are removed too.
			var userIds = (await this.GetUserIdsAsync(cancellationToken).ConfigureAwait(false)).Select(a => a.ToString()).ToHashSet();
			// The metadata list is read in full before any delete, so deleting does not disturb
			// the enumeration.
			foreach (var settings in await _documentDatabase.GetMetadataAsync(ScreenshotSettings, DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false))
			{
				if (!userIds.Contains(settings.Id))
				{
					await _documentDatabase.DeleteAsync(ScreenshotSettings, settings.Id, cancellationToken).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Sends one batch of directory renames to SQL Server.
		/// </summary>
		public Task BatchRenameAsync(StringBuilder values, List<SqlParameter> parameters, CancellationToken cancellationToken) =>
			SqlCommandHelper.ExecuteNonQueryAsync(CommandStringHelper.ConnectionString, CommandStringHelper.Users.BatchRename(values.ToString()), parameters, cancellationToken);
	}
}
