/*
 * Holds the two fixed mode names for the operation panel as string constants.
 */
using System.Text.Json;

namespace Communications_tool;

/// <summary>Fixed operation panel names.</summary>
internal static class SequenceProgramModes
{
    public const string Manual = "Manual";
    public const string SequenceBuilder = "SequenceBuilder";
}
