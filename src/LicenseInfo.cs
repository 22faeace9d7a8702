using System;

internal enum LicenseType
{
	Trial,
	License
}

/// <summary>
/// A licence key with the details found for it. A free key is the trial, with no details beyond
/// its kind.
/// </summary>
internal class LicenseInfo
{
	public static readonly LicenseInfo Free = new(LicenseKey.Empty, new LicenseDetails(false, null, null, null));

	public LicenseInfo(LicenseKey key, LicenseDetails details)
	{
		Key = key;
		Details = details;
	}

	public LicenseKey Key { get; }

	public LicenseDetails Details { get; }

	/// <summary>
	/// A licence past its expiry date is invalid; a perpetual one and the trial never expire.
	/// </summary>
	public LicenseStatus Status => new(!Details.IsPerpetual && Details.ExpiryDate < DateOnly.FromDateTime(DateTime.UtcNow));

	/// <summary>
	/// A full licence allows its seats; the trial sets no user limit.
	/// </summary>
	public LicenseLimits Limits => new(Details.SeatCount, null);

	public LicenseTerms License => new(Key.Kind == LicenseKeyKind.Free ? LicenseType.Trial : LicenseType.License, Key.Serialize());
}

internal record LicenseStatus(bool IsInvalid);

internal record LicenseTerms(LicenseType Type, string ServerId);

/// <summary>
/// Checks a licence key against the product's validation data, read from the assembly's embedded
/// licence resource. This code ships no such data, so every key is refused.
/// </summary>
internal class LicenseDataProvider
{
	private readonly string? _validationData = CryptoHelper.ReadEmbeddedResourceValue(typeof(LicenseDataProvider).Assembly, typeof(LicenseDataProvider));

	public LicenseDetails? Hydrate(string? primary, string? secondary) => CheckLicenseKey(primary, secondary);

	public LicenseDetails? CheckLicenseKey(string? licenseName, string? licenseKey)
	{
		if (_validationData == null || string.IsNullOrEmpty(licenseName) || string.IsNullOrEmpty(licenseKey))
		{
			return null;
		}
		throw new NotSupportedException("The validation data's format is not known to this code.");
	}
}

/// <summary>
/// What a licence allows: how many users, and how many days of data are kept; null means no limit.
/// </summary>
internal record LicenseLimits(int? MaximumNumberOfUsers, int? MaxDataAge);

internal static class LicenseInfoExtensions
{
	extension(LicenseInfo? license)
	{
		/// <summary>
		/// The days of data that the licence keeps; without a licence, or with one that keeps all, null.
		/// </summary>
		public int? MaxDataAge => license?.Limits.MaxDataAge;

		/// <summary>
		/// The oldest time of data that the licence keeps, or null when it keeps all.
		/// </summary>
		public DateTime? GetMaxDataAge(TimeProvider timeProvider) =>
			license.MaxDataAge is int days ? timeProvider.GetUtcNow().UtcDateTime.AddDays(-days) : null;
	}
}
