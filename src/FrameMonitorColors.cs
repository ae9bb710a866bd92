/*
 * Maps a field category name to a cell background colour and a frame direction to a row tint,
 * where a null or unknown category gets the light cyan default and any direction other than
 * Transmit gets the green tint.
 */
namespace Communications_tool;

internal static class FrameMonitorColors
{
    public static Color ForCategory(string? category) => category switch
    {
        "헤더" => Color.FromArgb(225, 230, 238),
        "명령" => Color.FromArgb(235, 219, 248),
        "주소" => Color.FromArgb(255, 231, 194),
        "길이" => Color.FromArgb(255, 246, 190),
        "상태" => Color.FromArgb(216, 241, 220),
        "오류" => Color.FromArgb(255, 205, 205),
        _ => Color.FromArgb(214, 240, 245)
    };

    public static Color ForDirection(FrameDirection direction)
        => direction == FrameDirection.Transmit
            ? Color.FromArgb(232, 241, 255)
            : Color.FromArgb(232, 248, 236);
}
