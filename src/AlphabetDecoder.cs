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
        // The result has one byte per input character, so an empty string gives an empty array.
        byte[] bytes = new byte[value.Length];
        // Only even indices are read and written, so odd positions in the result stay zero and odd
        // input characters are never checked.
        for (int i = 0; i < bytes.Length; i = i + 2)
        {
            bytes[i] = ConvertHexChar(value[i]);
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
