/*
 * Holds the fixed image layout and protocol identity that both sides of the connection use, and
 * converts between loose input and fixed-size word arrays. NormalizeWords shapes outgoing
 * snapshots, and TryReadWordSnapshot decodes incoming output snapshots into words and named
 * values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Communications_tool;

/// <summary>
/// Shared constants and decoders for the Test ↔ Virtual Bus JSON image contract.
/// </summary>
internal static class VirtualBusProtocol
{
    public const string ProtocolName = "dralara-virtual-bus";
    public const int Version = 1;
    public const int DefaultPort = 8765;
    public const int WordStart = 32;
    public const int WordCount = 128;
    public const int BitStart = 512;
    public const int BitCount = 2048;

    /// <summary>
    /// Always returns exactly WordCount words. For example, 3 values fill indexes 0 to 2 with 125
    /// zeros after them, 200 values keep only the first 128, and null gives all zeros.
    /// </summary>
    public static ushort[] NormalizeWords(IEnumerable<ushort> values)
    {
        var words = new ushort[WordCount];
        if (values is null)
        {
            return words;
        }

        var index = 0;
        foreach (var value in values)
        {
            if (index >= words.Length) break;
            words[index++] = value;
        }

        return words;
    }

    public static bool TryReadWordSnapshot(string json, out ushort[] words)
        => TryReadWordSnapshot(json, out words, out _);

    public static bool TryReadWordSnapshot(string json, out ushort[] words, out Dictionary<string, int> mappedValues)
    {
        // Outputs are allocated before parsing, so callers get a zeroed array and an empty map
        // even when false is returned.
        words = new ushort[WordCount];
        // Names are compared ignoring case, so keys that differ only in case collapse to the last
        // one read.
        mappedValues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("type", out var typeElement)
                || !string.Equals(typeElement.GetString(), "outputSnapshot", StringComparison.Ordinal))
                return false;
            if (!root.TryGetProperty("words", out var array) || array.ValueKind != JsonValueKind.Array)
                return false;

            var index = 0;
            // Items that are not integers are skipped without advancing the index, so [1, "x", 2]
            // puts 1 at index 0 and 2 at index 1; fractions such as 1.5 are skipped too.
            foreach (var item in array.EnumerateArray())
            {
                if (index >= words.Length) break;
                if (item.ValueKind != JsonValueKind.Number) continue;
                // Values outside 0 to 65535 that fit an int are wrapped to 16 bits: -1 becomes
                // 65535, and 70000 becomes 4464.
                if (item.TryGetUInt16(out var word))
                    words[index++] = word;
                else if (item.TryGetInt32(out var numeric))
                    words[index++] = unchecked((ushort)numeric);
            }

            if (root.TryGetProperty("mappedValues", out var mappedElement) && mappedElement.ValueKind == JsonValueKind.Object)
            {
                // Values that are not numbers, such as a string or null, are skipped.
                foreach (var property in mappedElement.EnumerateObject())
                {
                    if (property.Value.ValueKind != JsonValueKind.Number) continue;
                    if (property.Value.TryGetInt32(out var signed))
                        mappedValues[property.Name] = signed;
                    else if (property.Value.TryGetUInt16(out var unsigned))
                        mappedValues[property.Name] = unsigned;
                }
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
