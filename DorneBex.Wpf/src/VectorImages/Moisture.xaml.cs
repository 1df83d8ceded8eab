using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Moisture.xaml
    /// </summary>
    public partial class Moisture : UserControl
    {
        /// <summary>
        /// The thickness is exposed so the XAML drawing can bind to it. It defaults to 0.0, so
        /// nothing shows until a positive value is set.
        /// </summary>
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        // Using a DependencyProperty as the backing store for StrokeThickness.  This enables animation, styling, binding, etc...
        public static DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Moisture), new PropertyMetadata(0.0));


        /// <summary>
        /// InitializeComponent loads the drawing before any binding to StrokeThickness is resolved.
        /// </summary>
        public Moisture()
        {
            InitializeComponent();
        }
    }
}
