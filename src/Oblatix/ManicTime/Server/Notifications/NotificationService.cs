/*
 * Keeps user notifications as documents in the Notifications collection and deletes them by user.
 * Deletion can target a given list of user ids, or every id absent from the set IUserDatabase
 * currently returns.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications
{
	public record Notification(string Id, int UserId, string Text);

	/// <summary>
	/// Users' notifications, one document each.
	/// </summary>
	public class NotificationService
	{
		public const string Collection = "Notifications";

		private readonly DocumentDatabase _documentDatabase;
		private readonly IUserDatabase _userDatabase;

		public NotificationService(DocumentDatabase documentDatabase, IUserDatabase userDatabase)
		{
			_documentDatabase = documentDatabase;
			_userDatabase = userDatabase;
		}

		/// <summary>
		/// Deletes each notification whose UserId appears in the array; an empty array matches
		/// nothing.
		/// </summary>
		public Task DeleteNotificationsOnUsersAsync(int[] userIds, CancellationToken cancellationToken) =>
			_documentDatabase.DeleteWhereAsync<Notification>(Collection, a => userIds.Contains(a.UserId), a => a.Id, cancellationToken);

		/// <summary>
		/// Wraps the single id in a one-element array and reuses the list form.
		/// </summary>
		public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => DeleteNotificationsOnUsersAsync([userId], cancellationToken);

		/// <summary>
		/// Deletes the notifications of users that are deleted or gone.
		/// </summary>
		public async Task DeleteAllUnusedNotificationsAsync(CancellationToken cancellationToken)
		{
			var userIds = await _userDatabase.GetUserIdsAsync(cancellationToken).ConfigureAwait(false);
			await _documentDatabase.DeleteWhereAsync<Notification>(Collection, a => !userIds.Contains(a.UserId), a => a.Id, cancellationToken).ConfigureAwait(false);
		}
	}
}
