/*
 * Stores JSON documents in one SQLite table inside the data folder, keyed by collection and id,
 * together with the UTC time of the last write. Every operation opens its own connection through
 * OpenAsync and disposes it when done. The first OpenAsync in the process also creates the table.
 * Saves overwrite any document with the same key, reads deserialize with Newtonsoft.Json, and
 * metadata reads stream ids and write times without the JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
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
		/// <summary>
		/// Holds 0 until the first OpenAsync, then 1; it is set atomically through Interlocked.
		/// </summary>
		private int _created;

		public DocumentDatabase(IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			var dataDir = appSettingsSnapshot.DataDir();
			// The data folder is created at construction so that SQLite can create its file there.
			Directory.CreateDirectory(dataDir);
			_connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, "Server.db") }.ToString();
		}

		public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
		{
			var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
			// Exchange lets only the first caller run CREATE TABLE, and a concurrent caller does
			// not wait for it. IF NOT EXISTS leaves a table that already exists in the file
			// untouched.
			if (Interlocked.Exchange(ref _created, 1) == 0)
			{
				using var command = connection.CreateCommand();
				command.CommandText = "CREATE TABLE IF NOT EXISTS Documents (Collection TEXT NOT NULL, Id TEXT NOT NULL, Json TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL, PRIMARY KEY (Collection, Id))";
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
			}
			// The caller owns the open connection and must dispose it.
			return connection;
		}

		public async Task SaveAsync(string collection, string id, object document, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
			using var command = connection.CreateCommand();
			// A second save with the same collection and id replaces the row, including its time.
			command.CommandText = "INSERT OR REPLACE INTO Documents (Collection, Id, Json, UpdatedUtcTime) VALUES ($collection, $id, $json, $updated)";
			command.Parameters.AddWithValue("$collection", collection);
			command.Parameters.AddWithValue("$id", id);
			command.Parameters.AddWithValue("$json", JsonConvert.SerializeObject(document));
			// The time is written in round-trip "O" format in UTC, which GetMetadataAsync parses
			// back with RoundtripKind.
			command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
			await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		}

		public async Task<T?> GetAsync<T>(string collection, string id, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
			using var command = connection.CreateCommand();
			command.CommandText = "SELECT Json FROM Documents WHERE Collection = $collection AND Id = $id";
			command.Parameters.AddWithValue("$collection", collection);
			command.Parameters.AddWithValue("$id", id);
			// When no row exists, default(T) is returned.
			return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json ? JsonConvert.DeserializeObject<T>(json) : default;
		}

		public async Task<T[]> GetAllAsync<T>(string collection, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
			using var command = connection.CreateCommand();
			// Sorting by length and then by text puts numeric ids in numeric order: "9" comes
			// before "10", which plain text order would reverse.
			command.CommandText = "SELECT Json FROM Documents WHERE Collection = $collection ORDER BY length(Id), Id";
			command.Parameters.AddWithValue("$collection", collection);
			await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
			var documents = new List<T>();
			while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				documents.Add(JsonConvert.DeserializeObject<T>(reader.GetString(0))!);
			}
			return documents.ToArray();
		}

		public async Task DeleteAsync(string collection, string id, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
			using var command = connection.CreateCommand();
			command.CommandText = "DELETE FROM Documents WHERE Collection = $collection AND Id = $id";
			command.Parameters.AddWithValue("$collection", collection);
			command.Parameters.AddWithValue("$id", id);
			await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Deletes the documents of a collection that the predicate picks.
		/// </summary>
		public async Task DeleteWhereAsync<T>(string collection, Func<T, bool> predicate, Func<T, string> getId, CancellationToken cancellationToken)
		{
			// All documents are loaded first and then deleted one by one, each delete on its own
			// connection and outside any transaction, so a failure partway through keeps the
			// deletes already done.
			foreach (var document in await GetAllAsync<T>(collection, cancellationToken).ConfigureAwait(false))
			{
				if (predicate(document))
				{
					await DeleteAsync(collection, getId(document), cancellationToken).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Rows are yielded one at a time while the connection stays open until enumeration ends or
		/// is disposed. Because of EnumeratorCancellation, a token passed through WithCancellation
		/// reaches the reads.
		/// </summary>
		public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string collection, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
			using var command = connection.CreateCommand();
			command.CommandText = "SELECT Id, UpdatedUtcTime FROM Documents WHERE Collection = $collection";
			command.Parameters.AddWithValue("$collection", collection);
			await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
			while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				// Parsing with RoundtripKind keeps the time's Kind as Utc.
				yield return new DocumentMetadata(reader.GetString(0), DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
			}
		}
	}

	public record DocumentMetadata(string Id, DateTime UpdatedUtcTime);

	/// <summary>
	/// Which documents of a collection a read takes.
	/// </summary>
	public class DocumentQuery
	{
		public static readonly DocumentQuery All = new();
	}

	public static class DocumentCollections
	{
		public const string Users = "Users";
	}
}
