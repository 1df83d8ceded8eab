using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for MoistureCurveDeselected.xaml
    /// </summary>
    public partial class MoistureCurveDeselected : UserControl
    {

        /// <summary>
        /// This has the same name and type as MoistureCurve.TypeText, so the two controls can be
        /// swapped in markup.
        /// </summary>
        public string TypeText
        {
            get { return (string)GetValue(TypeTextProperty); }
            set { SetValue(TypeTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TypeText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TypeTextProperty =
            DependencyProperty.Register("TypeText", typeof(string), typeof(MoistureCurveDeselected));

        /// <summary>
        /// InitializeComponent loads the deselected drawing that shows TypeText; removing it leaves
        /// the control empty.
        /// </summary>
        public MoistureCurveDeselected()
        {
            InitializeComponent();
        }
    }
}
