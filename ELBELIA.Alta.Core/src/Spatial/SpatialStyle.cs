/*
 * Describes how a spatial element is painted: a text brush, one or more fill colors, and border
 * and sample-text properties. The constructor makes sure the stored text brush is frozen. Equality
 * and hashing use only the text brush and the fill colors in their order, so border settings and
 * sample text do not affect them.
 */
using System.Windows.Media;

namespace ELBELIA.Alta.Spatial;

public class SpatialStyle : IEquatable<SpatialStyle>
{
    public static readonly Brush BlackBrush = Brushes.Black;
    public static readonly Brush WhiteBrush = Brushes.White;
    
    private static SpatialStyle? _outsideSubmapStyle;

    public SpatialStyle(Brush textBrush, params Color[] fillColors)
    {
        BorderBrush = Colors.Transparent;
        FillColors = fillColors;

        if (textBrush.IsFrozen)
        {
            TextBrush = textBrush;
        }
        else
        {
            // Freezing a clone leaves the caller's brush modifiable, while this style keeps an
            // immutable copy that WPF allows to be shared across threads.
            var cloned = textBrush.Clone();
            cloned.Freeze();
            TextBrush = cloned;
        }
    }

    public Color BorderBrush { get; set; }
    public int BorderThickness { get; set; }
    
    /// <summary>
    /// Builds a new instance on each access, so callers may change its settable properties without
    /// affecting anyone else.
    /// </summary>
    public static SpatialStyle Default => new(Brushes.Black, Colors.White);

    public Color[] FillColors { get; }

    /// <summary>
    /// Created once on first access and then shared, so a change to its border or sample text is
    /// seen by every user.
    /// </summary>
    public static SpatialStyle OutsideSubmap =>
        _outsideSubmapStyle ??= new SpatialStyle(WhiteBrush, Colors.DarkGray);

    public string? SampleText { get; set; }

    public Brush TextBrush { get; }

    public bool Equals(SpatialStyle? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Equals(TextBrush, other.TextBrush) && FillColorsEqual(other.FillColors);
    }

    public static bool operator ==(SpatialStyle? left, SpatialStyle? right) => Equals(left, right);
    public static bool operator !=(SpatialStyle? left, SpatialStyle? right) => !Equals(left, right);

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((SpatialStyle)obj);
    }

    public override int GetHashCode()
    {
        var fillHash = 0;
        if (FillColors != null)
        {
            foreach (var color in FillColors)
            {
                // Example: for fill colors a and b, fillHash becomes h(a), then (h(a)*397)^h(b).
                // The text brush hash is folded in the same way last.
                fillHash = (fillHash * 397) ^ color.GetHashCode();
            }
        }

        return (fillHash * 397) ^ (TextBrush != null ? TextBrush.GetHashCode() : 0);
    }

    private bool FillColorsEqual(Color[] fillColors)
    {
        if (fillColors is null && FillColors is null)
        {
            return true;
        }

        if (fillColors is null)
        {
            return false;
        }

        if (FillColors.Length != fillColors.Length)
        {
            return false;
        }

        // Colors are compared position by position, so [Red, Blue] and [Blue, Red] are unequal.
        return !FillColors.Where((t, i) => t != fillColors[i]).Any();
    }
}
