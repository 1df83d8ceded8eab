using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InstallerUI.Engine
{
    /// <summary>
    /// Converter to be used for binding icons to view models to views.
    /// </summary>
    [ValueConversion(typeof(System.Drawing.Icon), typeof(System.Windows.Media.Imaging.BitmapSource))]
    public class IconConverter : IValueConverter
    {
        /// <summary>
        /// Performs conversion of value
        /// </summary>
        /// <param name="inputValue">the value being passed</param>
        /// <param name="targetType">the type it's being converted to, we expect an Icon here</param>
        /// <param name="parameter">not used</param>
        /// <param name="culture">not used</param>
        /// <returns>The value convert to a ImageSource or null</returns>
        public object Convert(object inputValue, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-Icon value throws here instead of returning null.
            var icon = (Icon)inputValue;
            // Int32Rect.Empty takes the whole icon and empty size options keep its native size.
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// One-way converter: binding back to the source always yields null.
        /// </summary>
        public object ConvertBack(object inputValue, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Provides icons for usage in applications requiring UAC right elevation
    /// </summary>
    public static class IconProvider
    {
        /// <summary>
        /// Provides the Shield Icon
        /// </summary>
        public static ImageSource Shield => System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Shield.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    }
}
