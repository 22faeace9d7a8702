/*
 * Removes a user from every server role by loading all role documents. The user id is compared in
 * its string form, and only roles that contained it are saved back, under their RoleId.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
	/// <summary>
	/// Server roles, kept as role documents whose users are user ids.
	/// </summary>
	public class ServerRoleDatabase
	{
		public const string Collection = "ServerRoles";

		private readonly DocumentDatabase _documentDatabase;

		public ServerRoleDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
		}

		public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
		{
			foreach (var role in await _documentDatabase.GetAllAsync<RoleModel>(Collection, cancellationToken).ConfigureAwait(false))
			{
				// A role with a null Users list is skipped.
				if (role.Users?.Contains(userId.ToString()) == true)
				{
					// Removes every copy of the id string, so an id listed twice is fully gone
					// before the save.
					role.Users = role.Users.Where(a => a != userId.ToString()).ToArray();
					await _documentDatabase.SaveAsync(Collection, role.RoleId, role, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
