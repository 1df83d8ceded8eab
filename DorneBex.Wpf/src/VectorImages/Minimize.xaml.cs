using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Minimize.xaml
    /// </summary>
    public partial class Minimize : UserControl
    {
        public Minimize()
        {
            // InitializeComponent loads the vector drawing from Minimize.xaml; removing it leaves
            // the control empty.
            InitializeComponent();
        }
    }
}
