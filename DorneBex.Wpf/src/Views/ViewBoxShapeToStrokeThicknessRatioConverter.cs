using System;
using System.Globalization;
using System.Windows.Data;

namespace DorneBex.Wpf.Views;

/// <summary>
/// Converts the control's stroke thickness into shape units so the line width seen after Viewbox
/// scaling matches the requested one. Example: thickness 2, shape size 10, view 40 wide gives 2 *
/// 10 / 40 = 0.5 units, which the Viewbox stretches back to about 2.
/// </summary>
internal class ViewBoxShapeToStrokeThicknessRatioConverter : IValueConverter
{
    public const double DefaultShapeSize = 10.0;
    private readonly double _shapeSize;
    private readonly ShapeIconView _shapeView;

    public ViewBoxShapeToStrokeThicknessRatioConverter(ShapeIconView shapeView, double shapeSize = DefaultShapeSize)
    {
        _shapeView = shapeView;
        _shapeSize = shapeSize;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double thickness)
        {
            // Uses the largest of Width and both actual sizes. Width is NaN when unset, and
            // Math.Max returns NaN if either argument is NaN, so an unset Width is treated as 0;
            // a view size of 0 makes the result infinite.
            var width = double.IsNaN(_shapeView.Width) ? 0.0 : _shapeView.Width;
            var viewSize = Math.Max(width, Math.Max(_shapeView.ActualWidth, _shapeView.ActualHeight));
            return thickness * (_shapeSize / viewSize);
        }

        // Non-double input passes through unchanged.
        return value;
    }

    /// <summary>
    /// Returns the value unscaled; the converted thickness is not meant to flow back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value;
    }
}
