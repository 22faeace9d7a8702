using System;

/// <summary>
/// The text encodings that CryptoHelper.EncodeBytes and DecodeText choose between.
/// </summary>
internal enum ConfigKind
{
	Hex,
	Base32
}

internal static class LogMessages
{
	public const string FileDeleteCategory = "FileDelete";
	public const string FileDeleteErrorFormat = "{0} ({1})";
}

/// <summary>
/// The code's hidden strings. They are declared so the build passes; nothing here decodes them.
/// </summary>
internal static class StringTable
{
	public static string ywn(int index) => throw new NotSupportedException("Hidden strings are not decoded.");
}

/// <summary>
/// The code's hidden constants. They are declared so the build passes; nothing here decodes them.
/// </summary>
internal static class ConstantPool
{
	public static int ywt(int index) => throw new NotSupportedException("Hidden constants are not decoded.");
}
