/*
 * Opens one storage connection while the server starts and logs the provider name and the data
 * source. If opening throws, the exception leaves StartAsync and no success is returned. Stopping
 * does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server
{
	/// <summary>
	/// Opens the server's storage at start, so that a storage that can't be reached stops the start.
	/// </summary>
	public class StorageConfigurationStartupService : IStartupService
	{
		private readonly DocumentDatabase _documentDatabase;

		public StorageConfigurationStartupService(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
		}

		/// <summary>
		/// Static and settable, so every instance shares it; it is used here only in the log line.
		/// </summary>
		public static string DefaultProviderName { get; set; } = "SQLite";

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			// The connection is disposed when the method returns. It only proves that storage can
			// be opened, and the first open in the process also creates the document table.
			await using var connection = await _documentDatabase.OpenAsync(cancellationToken).ConfigureAwait(false);
			ApplicationLog.WriteInfo("Storage: {0} {1}", DefaultProviderName, connection.DataSource);
			return StartupServiceStartResult.Success;
		}

		public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	}
}
