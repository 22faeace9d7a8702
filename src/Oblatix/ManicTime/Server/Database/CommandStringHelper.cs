/*
 * Holds the SQL text used against SQL Server. There are fixed statements, each with its named
 * parameters, and small builders for statements whose IN list or VALUES list is produced at run
 * time. The builders that make placeholders and the builder that makes their parameters share one
 * naming rule, so they must be given the same names in the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Database
{
	/// <summary>
	/// The SQL Server statements, on the tables of SqlServer/Schema.sql.
	/// </summary>
	public static class CommandStringHelper
	{
		/// <summary>
		/// This is read on every access, so it reflects the current value set by the container
		/// configuration.
		/// </summary>
		public static string ConnectionString => ConnectionStringHelper.ConnectionString;

		public static class Users
		{
			public const string SelectUserById = "select * from dbo.Users where UserId = @UserId";

			/// <summary>
			/// Display name, email and last-seen date keep their stored values when their parameter
			/// is null, through coalesce. Username, GroupText and EndOfContract are always
			/// overwritten, even with null.
			/// </summary>
			public const string UpdateUserByUserId =
				"update dbo.Users set Username = @Username, GroupText = @GroupText, DisplayName = coalesce(@DisplayName, DisplayName), " +
				"Email = coalesce(@Email, Email), DateLastSeen = coalesce(@DateLastSeen, DateLastSeen), EndOfContract = @EndOfContract where UserId = @UserId";

			/// <summary>
			/// Users are only flagged as deleted. Queries such as OperationsByUsernames skip them
			/// through Deleted = 0.
			/// </summary>
			public const string SetDeletedByUserId = "update dbo.Users set Deleted = 1 where UserId = @UserId";

			public const string SelectExclusiveOperationsTextOpt = "select Text from dbo.ExclusiveOperations";

			public static string OperationsByUsernamesWhereText(IEnumerable<string> usernames) =>
				"u.Username in (" + string.Join(", ", usernames.Select((_, i) => "@Username" + i)) + ")";

			public static string OperationsByUsernames(string whereText) =>
				"select u.UserId, o.Text from dbo.Users u join dbo.UserOperations o on o.UserId = u.UserId where u.Deleted = 0 and " + whereText;

			public static (string Name, object? Value)[] OperationsByUsernamesParameters(IEnumerable<string> usernames) =>
				usernames.Select((a, i) => ("@Username" + i, (object?)a)).ToArray();

			/// <summary>
			/// The values text is appended as it is. It must be one or more tuples of six columns,
			/// in the column order listed.
			/// </summary>
			public static string BatchRename(string values) =>
				"insert into dbo.UsernameRenames (Username, OriginalUsername, NewUsername, Domain, UserId, IsDirectoryAccount) values " + values;
		}

		public static class PasswordReset
		{
			public const string SetPasswordNullByUserId = "update dbo.Users set Password = null where UserId = @UserId";
		}

		public static class CustomWorkWeeks
		{
			public const string DeleteWorkTimeSettingsByUserId = "delete from dbo.WorkTimeSettings where UserId = @UserId";
		}

		public static class Timelines
		{
			public const string DeleteByUserId = "delete from dbo.Timelines where UserId = @UserId";
		}
	}
}
