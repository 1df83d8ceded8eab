using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for NextIcon.xaml
    /// </summary>
    public partial class NextIcon : UserControl
    {
        public NextIcon()
        {
            // InitializeComponent loads the vector drawing from NextIcon.xaml; removing it leaves
            // the control empty.
            InitializeComponent();
        }
    }
}
