using System.Windows.Media;

namespace DorneBex.Core;

/// <summary>
/// Colours and texts the service app's editor views bind to through <see cref="Current"/>. The
/// colour values are the ones the user notification view's triggers name.
/// </summary>
public sealed class JuniperViewConfiguration
{
    public static JuniperViewConfiguration Current { get; } = new();

    /// <summary>Background of the notification strip (a colour, for SolidColorBrush.Color).</summary>
    public Color BackgroundColor { get; set; } = (Color)ColorConverter.ConvertFromString("#F8F9FA");

    /// <summary>Caption of a boolean editor's check box.</summary>
    public string BooleanText { get; set; } = "Enabled";

    /// <summary>Background of an editor whose value is in error.</summary>
    public Brush ErrorColor { get; set; } = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F54859"));

    /// <summary>Background of an editor's status label (a colour, for SolidColorBrush.Color).</summary>
    public Color StatusColor { get; set; } = Colors.DarkGray;

    /// <summary>Foreground of editor text.</summary>
    public Brush TextColor { get; set; } = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#12161C"));

    /// <summary>Background of an editor whose value carries a warning.</summary>
    public Brush WarningColor { get; set; } = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F2A900"));
}
