/*
 * Adds two bindable properties to the Wrench markup that InitializeComponent loads: a Stroke brush
 * and a StrokeThickness double. Both live in the WPF property system, so bindings, styles and
 * SetValue all go through the registered fields.
 */
using System.Windows;
using System.Windows.Media;

namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Wrench.xaml
    /// </summary>
    public partial class Wrench
    {
        /// <summary>
        /// Stroke reads null until a brush is set or bound.
        /// </summary>
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            "Stroke",
            typeof(Brush),
            typeof(Wrench),
            new PropertyMetadata(null)
        );

        public Brush Stroke
        {
            get => (Brush) GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        /// <summary>
        /// The default is 0d so that its type matches the registered double, which WPF checks when
        /// the property is registered.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            "StrokeThickness",
            typeof(double),
            typeof(Wrench),
            new PropertyMetadata(0d)
        );

        public double StrokeThickness
        {
            get => (double) GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public Wrench()
        {
            InitializeComponent();
        }
    }
}
