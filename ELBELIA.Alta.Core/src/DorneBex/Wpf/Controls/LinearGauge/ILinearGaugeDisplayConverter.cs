using System.Globalization;

namespace DorneBex.Wpf.Controls.LinearGauge;

/// <summary>
/// Turns a gauge value into the text the gauge shows beside its bar.
/// </summary>
public interface ILinearGaugeDisplayConverter
{
    string Convert(IWinView sender, double value);
}

/// <summary>
/// The gauge's default: the value in the current culture's number format.
/// </summary>
public class LinearGaugeDisplayConverter : ILinearGaugeDisplayConverter
{
    public string Convert(IWinView sender, double value) => value.ToString(CultureInfo.CurrentCulture);
}
