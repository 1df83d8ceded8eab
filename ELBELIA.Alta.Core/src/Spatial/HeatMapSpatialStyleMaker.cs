/*
 * Gives a heat-map fill colour and a readable text brush for a value in a fixed range, with
 * colours and band increment precomputed from the range.
 */
using System.Windows.Media;
using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Spatial;

public class HeatMapSpatialStyleMaker
{
  private const double COLOR_RANGES = 9.0;

  public HeatMapSpatialStyleMaker(double min, double max)
  {
    Minimum = min;
    Maximum = max;
    ColorDictionary = HeatMapColorProvider.ToColorDictionary(HeatMapColorProvider.CreateColors(min, max, HeatMapColorProvider.DEFAULT_COLOR_RANGES), false);
    RangeIncrement = HeatMapColorProvider.GetIncrement(min, max, HeatMapColorProvider.DEFAULT_COLOR_RANGES);
  }

  public HeatMapColorProvider.ColorDictionary ColorDictionary { get; }

  public double Maximum { get; }

  public double Minimum { get; }

  public double RangeIncrement { get; }

  public static Brush GetTextBrush(double value, double min, double max)
  {
    var bandWidth = (max - min) / COLOR_RANGES;
    // The text is black inside the middle bands and white near either end. For example, with min 0
    // and max 90 the band width is 10, so values strictly between 30 and 70 get black.
    return value > min + 3.0 * bandWidth && value < max - 2.0 * bandWidth ? Brushes.Black : Brushes.White;
  }

  public SpatialStyle GetSpatialStyle(double value)
  {
    return new SpatialStyle(GetTextBrush(value, Minimum, Maximum), new Color[] { ColorDictionary[value] });
  }
}
