/*
 * Reads the license key saved in global client settings and turns it into license info. No key
 * gives null, and the free key gives the free license. A full key is looked up by its two parts,
 * and the result is null when no details come back.
 */
using System.Diagnostics;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseLoader
{
	private readonly GlobalAppSettings globalSettings;
	private readonly LicenseDataProvider licenseHydrator;

	/// <param name="globalSettings">Where server license key is persisted.</param>
	/// <param name="licenseHydrator">Loads license details for a license key.</param>
	public LicenseLoader(GlobalAppSettings globalSettings, LicenseDataProvider licenseHydrator)
	{
		this.globalSettings = globalSettings;
		this.licenseHydrator = licenseHydrator;
	}

	/// <summary>
	/// Get license info based on server license key.
	/// </summary>
	public LicenseInfo? BuildLicense()
	{
		ClientSettingsDto? settings = this.globalSettings.GetSnapshotForGlobalScope().GetClientSettings().DeserializeGlobal();
		ClientSettingsLicensingDto? licensingSettings = settings?.Licensing;
		// The assert only checks in debug builds. In release, a missing licensing section becomes
		// a null key, so the method returns null.
		Debug.Assert(licensingSettings != null);

		LicenseKey? licenseKey = LicenseKey.Parse(licensingSettings?.License);

		if (licenseKey == null)
			return null;

		if (licenseKey.Kind == LicenseKeyKind.Free)
			return LicenseInfo.Free;

		LicenseDetails? hydratedLicense = this.licenseHydrator.Hydrate(licenseKey.Primary, licenseKey.Secondary);

		if (hydratedLicense == null)
			return null;

		return new LicenseInfo(licenseKey, hydratedLicense);
	}
}
