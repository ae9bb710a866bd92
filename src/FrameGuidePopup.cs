/*
 * Immutable records for a frame guide: each section holds optional texts and a list of fields,
 * each field giving offset, length, name and description.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Communications_tool
{
    internal sealed record FrameGuideSection(
        string? Title,
        string? Summary,
        string? Layout,
        IReadOnlyList<FrameGuideField> Fields,
        string? Notes,
        string? Example
    );

    internal sealed record FrameGuideField(
        string? Offset,
        string? Length,
        string? Name,
        string? Description
    );
}
