/*
 * Positional record grouping a protocol name, a description and its frame sections.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Communications_tool;

/// <summary>
/// Record equality compares Sections by list reference, not by element contents.
/// </summary>
internal sealed record FrameGuideDefinition(
    string Protocol,
    string Description,
    IReadOnlyList<FrameGuideSection> Sections);
