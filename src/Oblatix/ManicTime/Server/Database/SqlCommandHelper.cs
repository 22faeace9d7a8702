/*
 * Runs SQL Server commands and maps result rows through a caller-supplied function. It also holds
 * the process-wide connection string and the attribute settings read from dbo.Attributes. Each
 * public call opens its own connection and disposes it when done. Parameters are name-and-value
 * pairs, and null values are sent as SQL NULL. DatabaseExtensions supplies column reads that fall
 * back to the type's default, plus the mapping of a Users row to a ServerUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database
{
	/// <summary>
	/// Runs SQL Server commands with their parameters and reads rows through a mapping.
	/// </summary>
	public static class SqlCommandHelper
	{
		/// <summary>
		/// This method takes ownership of the connection and disposes it on return. All rows are
		/// read, and the first is returned, or default when there are none.
		/// </summary>
		public static async Task<T?> ReadAsync<T>(SqlConnection connection, string sql, (string Name, object? Value)[] parameters, Func<SqlDataReader, T> read)
		{
			await using (connection)
			{
				return (await ReadAllAsync(connection, sql, parameters, read).ConfigureAwait(false)).FirstOrDefault();
			}
		}

		/// <summary>
		/// Opens a new connection and hands it to the overload above, which disposes it.
		/// </summary>
		public static async Task<T?> ReadAsync<T>(string connectionString, string sql, (string Name, object? Value)[] parameters, Func<SqlDataReader, T> read) =>
			await ReadAsync(await DatabaseExtensions.CreateOpenDatabaseConnectionAsync(connectionString).ConfigureAwait(false), sql, parameters, read).ConfigureAwait(false);

		/// <summary>
		/// The connection opened here is disposed when the method returns, after the rows are
		/// buffered in the list.
		/// </summary>
		public static async Task<List<T>?> ReadAllAsync<T>(string connectionString, string sql, (string Name, object? Value)[] parameters, Func<SqlDataReader, T> read)
		{
			await using var connection = await DatabaseExtensions.CreateOpenDatabaseConnectionAsync(connectionString).ConfigureAwait(false);
			var rows = await ReadAllAsync(connection, sql, parameters, read).ConfigureAwait(false);
			// An empty optional list is absent: no exclusive operations means no restriction.
			return rows.Count == 0 && sql == CommandStringHelper.Users.SelectExclusiveOperationsTextOpt ? null : rows;
		}

		/// <summary>
		/// The parameters are added as they are given. The cancellation token applies to running
		/// the command only, not to opening the connection.
		/// </summary>
		public static async Task ExecuteNonQueryAsync(string connectionString, string sql, IEnumerable<SqlParameter> parameters, CancellationToken cancellationToken)
		{
			await using var connection = await DatabaseExtensions.CreateOpenDatabaseConnectionAsync(connectionString).ConfigureAwait(false);
			await using var command = new SqlCommand(sql, connection);
			command.Parameters.AddRange(parameters.ToArray());
			await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		}

		private static async Task<List<T>> ReadAllAsync<T>(SqlConnection connection, string sql, (string Name, object? Value)[] parameters, Func<SqlDataReader, T> read)
		{
			await using var command = new SqlCommand(sql, connection);
			foreach (var (name, value) in parameters)
			{
				// Null values become DBNull.Value, so SQL sees NULL.
				command.Parameters.AddWithValue(name, value ?? DBNull.Value);
			}
			await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
			var rows = new List<T>();
			while (await reader.ReadAsync().ConfigureAwait(false))
			{
				// Rows are mapped while the reader is open and kept in reader order.
				rows.Add(read(reader));
			}
			return rows;
		}
	}

	public static class DatabaseExtensions
	{
		/// <summary>
		/// Reads the static connection string at call time, so it uses whatever the container
		/// configuration set, or "" before that.
		/// </summary>
		public static Task<SqlConnection> CreateOpenDatabaseConnectionAsync() => CreateOpenDatabaseConnectionAsync(ConnectionStringHelper.ConnectionString);

		/// <summary>
		/// The returned connection is already open, and the caller owns it and must dispose it.
		/// </summary>
		public static async Task<SqlConnection> CreateOpenDatabaseConnectionAsync(string connectionString)
		{
			var connection = new SqlConnection(connectionString);
			await connection.OpenAsync().ConfigureAwait(false);
			return connection;
		}

		/// <summary>
		/// The column's value, or the type's default for DBNull.
		/// </summary>
		public static T Read<T>(this SqlDataReader reader, string name) => reader[name] is T value ? value : default!;

		/// <summary>
		/// A DBNull, or any value that is not a string, comes back as null.
		/// </summary>
		public static string? Read(this SqlDataReader reader, string name) => reader.Read<string>(name);

		/// <summary>
		/// Username, UserType and UserKey are assumed non-null. A Deleted or UserId column that is
		/// DBNull reads as false or 0, and every call creates its own TokenGenerator.
		/// </summary>
		public static ServerUser ReadUser(this SqlDataReader reader) =>
			new ServerUser(reader.Read("Username")!, reader.Read<int>("UserId"), new Security.TokenGenerator())
			{
				UserType = reader.Read("UserType")!,
				UserKey = reader.Read("UserKey")!,
				DisplayName = reader.Read("DisplayName"),
				Email = reader.Read("Email"),
				Password = reader.Read("Password"),
				Token = reader.Read("Token"),
				CookieSecret = reader.Read("CookieSecret"),
				PasswordResetSecret = reader.Read("PasswordResetSecret"),
				PasswordResetDate = reader.Read<DateTime?>("PasswordResetDate"),
				MailError = reader.Read("MailError"),
				Deleted = reader.Read<bool>("Deleted"),
			};
	}

	/// <summary>
	/// The SQL Server connection string, from the setting "sqlServer.connectionString".
	/// </summary>
	public static class ConnectionStringHelper
	{
		/// <summary>
		/// Set during container configuration from the setting. It stays "" until then and is
		/// shared by the whole process.
		/// </summary>
		public static string ConnectionString { get; set; } = "";
	}

	/// <summary>
	/// Named settings kept in SQL Server's Attributes table.
	/// </summary>
	public static class AttributeHelper
	{
		public const string AttributeNameActiveDirectoryDomain = "ActiveDirectoryDomain";

		/// <summary>
		/// Every access runs a new query. ToDictionary throws if two rows share a Name. The ! holds
		/// because the empty-to-null case in ReadAllAsync applies only to the exclusive operations
		/// statement.
		/// </summary>
		public static Task<Dictionary<string, string>> Settings => ReadSettingsAsync();

		private static async Task<Dictionary<string, string>> ReadSettingsAsync() =>
			(await SqlCommandHelper.ReadAllAsync(CommandStringHelper.ConnectionString, "select Name, Value from dbo.Attributes", [], reader => (Name: reader.Read("Name")!, Value: reader.Read("Value")!)).ConfigureAwait(false))!
				.ToDictionary(a => a.Name, a => a.Value);
	}
}
