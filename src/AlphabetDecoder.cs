using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Provides binary utility functions
/// </summary>
internal static class AlphabetDecoder
{
    /// <summary>
    /// Dictionary of hex chars to byte values
    /// </summary>	
    static private readonly Dictionary<char, byte> mHexDict = Enumerable.ToDictionary(Enumerable.Select("0123456789ABCDEF", (a, c) => new { Char = a, Value = (byte)c }), a => a.Char, a => a.Value);

    /// <summary>
    /// Converts a string to a byte array
    /// </summary>
    /// <param name="value">
    /// The hex string to convert
    /// </param>
    /// <returns>
    /// A byte[] containg the result
    /// </returns>
    public static byte[] DecodeToBytes(string value)
    {
        // A null input returns null rather than throwing.
        if (value == null)
        {
            return null!;
        }
        // The result has one byte per pair of input characters, so an empty string gives an empty
        // array.
        byte[] bytes = new byte[value.Length / 2];
        // Each byte takes its high nibble from the first character of its pair and its low nibble
        // from the second.
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)(ConvertHexChar(value[2 * i]) << 4 | ConvertHexChar(value[2 * i + 1]));
        }
        return bytes;
    }

    /// <summary>
    /// Converts a char to a byte representing its hex value
    /// </summary>
    /// <param name="c">
    /// The char to convert
    /// </param>
    /// <returns>
    /// The byte value
    /// </returns>
    private static byte ConvertHexChar(char c)
    {
        byte value;
        // Upper-casing first lets lowercase a to f map to the same values as uppercase.
        if (!mHexDict.TryGetValue(char.ToUpper(c), out value))
        {
            throw new System.ArgumentException($"Invalid Hex Character {c}", nameof(value));
        }
        return value;
    }
}
