using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for MoistureGraphToggle.xaml
    /// </summary>
    public partial class MoistureGraphToggle : UserControl
    {


        /// <summary>
        /// This defaults to true, so the graph shows as selected until a caller sets it to false.
        /// Bindings and styles can switch it at runtime.
        /// </summary>
        public bool GraphSelected
        {
            get { return (bool)GetValue(GraphSelectedProperty); }
            set { SetValue(GraphSelectedProperty, value); }
        }

        // Using a DependencyProperty as the backing store for GraphSelected.  This enables animation, styling, binding, etc...
        public static DependencyProperty GraphSelectedProperty =
            DependencyProperty.Register("GraphSelected", typeof(bool), typeof(MoistureGraphToggle), new PropertyMetadata(true));

        public MoistureGraphToggle()
        {
            // InitializeComponent loads the toggle drawing that reacts to GraphSelected.
            InitializeComponent();
        }
    }
}
