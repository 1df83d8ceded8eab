/*
 * Holds a Geometry in Data and a StrokeThickness double as bindable properties of the VectorBase
 * markup that InitializeComponent loads. Both are set, bound or styled through the registered
 * fields below.
 */
using System.Windows;
using System.Windows.Media;

namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for VectorBase.xaml
    /// </summary>
    public partial class VectorBase
    {
        /// <summary>
        /// Data reads null until a Geometry is assigned, and the property system refuses values of
        /// any other type.
        /// </summary>
        public static DependencyProperty DataProperty = DependencyProperty.Register(
            "Data",
            typeof(Geometry),
            typeof(VectorBase),
            new PropertyMetadata(null)
        );
        
        public Geometry Data
        {
            get => (Geometry) GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        /// <summary>
        /// The default is 0d so that its type matches the registered double, which WPF checks when
        /// the property is registered.
        /// </summary>
        public static DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            "StrokeThickness",
            typeof(double),
            typeof(VectorBase),
            new PropertyMetadata(0d)
        );
        
        public double StrokeThickness
        {
            get => (double) GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public VectorBase()
        {
            InitializeComponent();
        }
    }
}
