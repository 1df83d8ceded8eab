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
        /// The CLR property is named Text, and it is backed by a "Text" dependency property that
        /// forwards its value to the dependency property registered as "TypeText". XAML bindings may
        /// target "Text", while styles and animations must target TypeText.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TypeTextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string TypeText
        {
            get { return (string)GetValue(TypeTextProperty); }
            set { SetValue(TypeTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Text.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TypeTextProperty =
            DependencyProperty.Register("TypeText", typeof(string), typeof(MoistureCurveSelected));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(MoistureCurveSelected),
                new PropertyMetadata(null, (d, e) => d.SetValue(TypeTextProperty, e.NewValue)));

        /// <summary>
        /// InitializeComponent loads the selected drawing; removing it leaves the control empty.
        /// </summary>
        public MoistureCurveSelected()
        {
            InitializeComponent();
        }
    }
}
