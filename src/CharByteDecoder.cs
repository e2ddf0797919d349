/*
 * Converts a string into a byte array, one byte per character: DecodeToBytes walks the input and
 * DecodeChar looks each character up in the shared CharValues table, which is built once when the
 * type initializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CharByteDecoder
{
#pragma warning disable A0015
    /// <summary>
    /// Each character's byte value is its zero-based position in the string.
    /// </summary>
    private static readonly Dictionary<char, byte> CharValues = "KQNE9R2VJWFO6MTY1IZSH704XGAC5PLUB38D"
        .Select((character, index) => new { Char = character, Value = (byte)index })
        .ToDictionary(pair => pair.Char, pair => pair.Value);
#pragma warning restore A0015

    public static byte[] DecodeToBytes(
        string text)
    {
        // Null input returns null, while an empty string returns an empty array.
        if (text == null)
        {
            return null;
        }

        var result = new byte[text.Length];
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = DecodeChar(text[index]);
        }

        return result;
    }

    private static byte DecodeChar(char character)
    {
        // Upper-casing first makes a lowercase letter decode the same as its uppercase form, and
        // an unknown character throws, which ends the whole decode.
        if (!CharValues.TryGetValue(char.ToUpper(character), out var value))
        {
            throw new ArgumentException(
                $"Character '{character}' is invalid in Base 36.", nameof(character));
        }

        return value;
    }
}
