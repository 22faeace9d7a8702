using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Saves a licence key's serialized form into the licensing settings that LicenseLoader reads.
/// </summary>
internal class LicenseWriter
{
	private readonly GlobalAppSettings _globalSettings;

	public LicenseWriter(GlobalAppSettings globalSettings)
	{
		_globalSettings = globalSettings;
	}

	public async Task SaveAsync(LicenseKey key, CancellationToken cancellationToken)
	{
		using var updater = await _globalSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
		updater.Set("clientSettings.licensing.license", key.Serialize());
		await updater.CommitAsync().ConfigureAwait(false);
	}
}
