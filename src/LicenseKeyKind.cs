/// <summary>
/// A free key has no parts; a full key has a primary and a secondary part.
/// </summary>
internal enum LicenseKeyKind
{
	Free,
	Full
}
