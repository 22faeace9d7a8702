/*
 * Carries the outcome of a license key check, either an error message or, on success, the
 * free-upgrade expiration date and seat quantity. Shared static instances cover the fixed failure
 * outcomes.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	public class LicenseCheckResult
	{
		/// <summary>
		/// Null has all three values null; the controller returns it when the caller lacks settings
		/// permission.
		/// </summary>
		public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);

		public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);

		public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);

		public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);

		public string? ErrorMessage { get; }

		public DateTime? FreeUpgradeExpirationDate { get; }

		public int? Quantity { get; }

		public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
		{
			ErrorMessage = errorMessage;
			FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
			Quantity = quantity;
		}
	}
}
