/*
 * Builds log text for a logon: the user's id and name, and the command text, without parameter
 * values.
 */
using Microsoft.Data.SqlClient;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Logging
{
	public static class LoggingMessages
	{
		public static class Debug
		{
			public static string UserLoggedOn(SqlCommand command, object[] values, ServerUser user) =>
				$"User {user.UserId} ({user.Username}) logged on; updating with: {command.CommandText}";
		}
	}
}
