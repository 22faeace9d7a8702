using System;

/// <summary>
/// License details for a license key.
/// </summary>
internal record LicenseDetails(bool IsPerpetual, DateOnly? ExpiryDate, int? SeatCount, string? HolderName);
