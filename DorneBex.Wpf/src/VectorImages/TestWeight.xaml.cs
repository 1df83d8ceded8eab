/*
 * Adds a bindable StrokeThickness double, kept in the WPF property system, to the TestWeight
 * markup that InitializeComponent loads.
 */
using System.Windows;

namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for TestWeight.xaml
    /// </summary>
    public partial class TestWeight
    {
        /// <summary>
        /// The default is 0d, not 0, because WPF rejects a default value whose type differs from
        /// the registered double.
        /// </summary>
        public static DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            "StrokeThickness",
            typeof(double),
            typeof(TestWeight),
            new PropertyMetadata(0d)
        );

        public double StrokeThickness
        {
            get => (double) GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public TestWeight()
        {
            InitializeComponent();
        }
    }
}
