using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Phone.xaml
    /// </summary>
    public partial class Phone : UserControl
    {
        /// <summary>
        /// The brush defaults to null, so stroked parts of the drawing stay invisible until a brush
        /// is supplied.
        /// </summary>
        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Stroke.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(Phone), new PropertyMetadata(null));

        /// <summary>
        /// The thickness defaults to 0.0, so Stroke alone draws nothing; both must be set for an
        /// outline to show.
        /// </summary>
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        // Using a DependencyProperty as the backing store for StrokeThickness.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Phone), new PropertyMetadata(0.0));
        public Phone()
        {
            // InitializeComponent loads the drawing that binds to Stroke and StrokeThickness.
            InitializeComponent();
        }
    }
}
