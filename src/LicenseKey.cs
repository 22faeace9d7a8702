/*
 * Holds a license key as a kind and two trimmed parts, and converts it to and from one string: the
 * free key as Free, and a full key as both parts joined by a vertical bar.
 */
using System;

internal partial record LicenseKey
{
	public static readonly LicenseKey Empty = new(LicenseKeyKind.Free, null, null);

	private const string Separator = "|";

	public LicenseKey(LicenseKeyKind kind, string? primary, string? secondary)
	{
		this.Kind = kind;
		this.Primary = primary?.Trim();
		this.Secondary = secondary?.Trim();
	}

	public LicenseKeyKind Kind { get; init; }
	public string? Primary { get; }
	public string? Secondary { get; }

	public static LicenseKey CreateFromParts(string? primary, string? secondary) => new(LicenseKeyKind.Full, primary, secondary);

	public static LicenseKey? Parse(string? s)
	{
		if (string.IsNullOrWhiteSpace(s))
			return null;

		// Input matching the free key's own serialized text returns the shared Empty instance
		// rather than a new key.
		if (s == Empty.Serialize())
			return Empty;

		string[] parts = s.Split(Separator, StringSplitOptions.None);
		// For example " A | B " gives Primary A and Secondary B, because the constructor trims
		// each part.
		LicenseKey key = new(LicenseKeyKind.Full, parts[0], parts[1]);
		return key;
	}

	public string Serialize()
	{
		if (this.Kind == LicenseKeyKind.Free)
			return "Free";

		if (this.Kind == LicenseKeyKind.Full && !string.IsNullOrEmpty(this.Primary) && !string.IsNullOrEmpty(this.Secondary))
			return this.Primary + Separator + this.Secondary;

		return string.Empty;
	}
}
