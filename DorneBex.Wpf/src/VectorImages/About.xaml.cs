/*
 * Code-behind for a XAML user control that loads its markup and exposes a StrokeThickness
 * dependency property that markup can bind.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages
{
    public partial class About : UserControl
    {
        /// <summary>
        /// The default is 0d because WPF requires the default to match the registered double type,
        /// and a plain 0 would be an int.
        /// </summary>
        public static DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(About), new PropertyMetadata(0d));

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public About()
        {
            InitializeComponent();
        }
    }
}
