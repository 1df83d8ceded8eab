/*
 * Holds two fixed palettes of named hex colors, a general one and one for reference layers, and
 * picks a random entry from either. Both palettes and the single Random instance are static, so
 * every caller shares them.
 */
namespace DorneBex.DataSync.IO;

public static class SelectableColors
{
    /// <summary>
    /// Reused for every pick rather than created on each call.
    /// </summary>
    private static readonly Random Random = new Random();

    public static readonly IReadOnlyList<SelectableColor> AllSelectableColors =
    [
        new SelectableColor("Red", "#e53935"),
        new SelectableColor("Pink", "#E91E63"),
        new SelectableColor("Purple", "#9C27B0"),
        new SelectableColor("Indigo", "#3F51B5"),
        new SelectableColor("Blue", "#1E88E5"),
        new SelectableColor("Teal", "#009688"),
        new SelectableColor("Green", "#4CAF50"),
        new SelectableColor("Orange", "#EC7600"),
        new SelectableColor("Yellow", "#f1c40f"),
        new SelectableColor("Brown", "#795548"),
        new SelectableColor("Blue Grey", "#546E7A"),
        new SelectableColor("Deep Orange", "#FF5722"),
        new SelectableColor("Cyan", "#00BCD4"),
    ];

    public static readonly IReadOnlyList<SelectableColor> AllSelectableReferenceColors =
    [
        new SelectableColor("Soft Red", "#FF6B6B"),
        new SelectableColor("Light Yellow", "#FFE66D"),
        new SelectableColor("Orange", "#FF9F1C"),
        new SelectableColor("Purple", "#5A189A"),
        new SelectableColor("Coral Red", "#FF595E"),
        new SelectableColor("Golden Yellow", "#FFCA3A"),
        new SelectableColor("Lime Green", "#8AC926"),
        new SelectableColor("Deep Purple", "#6A4C93"),
        new SelectableColor("Light Coral", "#FFADAD"),
        new SelectableColor("Sea Green", "#0A9396"),
        new SelectableColor("Sand Orange", "#F4A261"),
        new SelectableColor("Bright Red", "#F94144"),
        new SelectableColor("Slate Blue", "#577590"),
        new SelectableColor("Grass Green", "#90BE6D"),
        new SelectableColor("Burnt Orange", "#F3722C"),
    ];

    /// <summary>
    /// Next's upper bound is exclusive, so the index runs from 0 to Count - 1. With 15 reference
    /// colors that is 0 through 14, and with 13 general colors 0 through 12.
    /// </summary>
    public static SelectableColor GetRandomColor(bool useReferenceColors = false)
    {
        if (useReferenceColors)
        {
            return AllSelectableReferenceColors[Random.Next(0, AllSelectableReferenceColors.Count)];
        }
        return AllSelectableColors[Random.Next(0, AllSelectableColors.Count)];
    }

    /// <summary>
    /// Hex strings keep the mixed upper and lower case they are written in; nothing here normalizes
    /// them.
    /// </summary>
    public record SelectableColor( string Name, string HexColor );
}
