using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for MoistureCurveSelected.xaml
    /// </summary>
    public partial class MoistureCurveSelected : UserControl
    {
        /// <summary>
        /// The CLR property is named Text, but it is backed by a dependency property registered as
        /// "TypeText". XAML bindings to "Text" go through this wrapper, while styles and animations
        /// must target TypeText.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TypeTextProperty); }
            set { SetValue(TypeTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Text.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TypeTextProperty =
            DependencyProperty.Register("TypeText", typeof(string), typeof(MoistureCurveSelected));

        /// <summary>
        /// InitializeComponent loads the selected drawing; removing it leaves the control empty.
        /// </summary>
        public MoistureCurveSelected()
        {
            InitializeComponent();
        }
    }
}
