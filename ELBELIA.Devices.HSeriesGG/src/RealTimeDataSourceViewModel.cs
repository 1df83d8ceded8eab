/*
 * Holds the observable state behind a linear gauge: value, range, marker positions and visibility,
 * plot position text, colors and the display converter supplied at construction. The toolkit's
 * source generator turns each annotated field into a property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.Controls.LinearGauge;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Media;

namespace ELBELIA.Devices.HSeriesGG;
public partial class RealTimeDataSourceViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _displayPlotPosition;

    [ObservableProperty]
    private ILinearGaugeDisplayConverter _displayValueConverter;

    [ObservableProperty]
    private double _maxMarkerValue;

    [ObservableProperty]
    private Visibility _maxMarkerVisibility;

    [ObservableProperty]
    private double _midMarkerValue;

    [ObservableProperty]
    private double _minMarkerValue;

    [ObservableProperty]
    private double _minValue;

    [ObservableProperty]
    private double _value;


    /// <summary>
    /// Changing BarColor also raises a notification for DarkenedBarColor, because that property is
    /// computed from BarColor and has no field of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DarkenedBarColor))]
    private Brush _barColor = MirusMaterialTheme.WeightBrush;

    [ObservableProperty]
    private double _maxValue = 100;

    [ObservableProperty]
    private Brush _textBrush = Brushes.White;

    public RealTimeDataSourceViewModel(ILinearGaugeDisplayConverter converter,
        ILogger<RealTimeDataSourceViewModel> logger) : base(logger)
    {
        this.DisplayValueConverter = converter;
    }


    public Brush DarkenedBarColor
    {
        get
        {
            // Only solid brushes are darkened, and other brush types are returned unchanged. Each
            // read builds a new brush and freezes it, which makes it immutable and usable from any
            // thread in WPF.
            if (BarColor is not SolidColorBrush b)
                return BarColor;
            var ret = new SolidColorBrush(b.Color.DarkenColor());
            ret.Freeze();
            return ret;
        }
    }
}
