using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for MoistureCurve.xaml
    /// </summary>
    public partial class MoistureCurve : UserControl
    {
        /// <summary>
        /// This is the label text that the XAML can bind to. It has no default in the metadata, so
        /// it starts as null.
        /// </summary>
        public string TypeText
        {
            get { return (string)GetValue(TypeTextProperty); }
            set { SetValue(TypeTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TypeText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TypeTextProperty =
            DependencyProperty.Register("TypeText", typeof(string), typeof(MoistureCurve));

        /// <summary>
        /// InitializeComponent loads the drawing that shows TypeText; removing it leaves nothing to
        /// display the label.
        /// </summary>
        public MoistureCurve()
        {
            InitializeComponent();
        }
    }
}
