using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb
{
	/// <summary>
	/// The server's documents: one SQLite file in the data folder, one table keyed by collection and
	/// id, each row holding a document's JSON and the time it was last written.
	/// </summary>
	public class DocumentDatabase
	{
		private readonly string _connectionString;
		private int _created;

		public DocumentDatabase(IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			var dataDir = appSettingsSnapshot.DataDir();
			Directory.CreateDirectory(dataDir);
			_connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, "Server.db") }.ToString();
		}

		public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
		{
			var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
			if (Interlocked.Exchange(ref _created, 1) == 0)
			{
				using var command = connection.CreateCommand();
				command.CommandText = "CREATE TABLE IF NOT EXISTS Documents (Collection TEXT NOT NULL, Id TEXT NOT NULL, Json TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL, PRIMARY KEY (Collection, Id))";
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
			}
			return connection;
		}
	}
}
