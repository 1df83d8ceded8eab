using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for NextHighlight.xaml
    /// </summary>
    public partial class NextHighlight : UserControl
    {
        public NextHighlight()
        {
            // InitializeComponent loads the highlighted drawing from NextHighlight.xaml; removing
            // it leaves the control empty.
            InitializeComponent();
        }
    }
}
