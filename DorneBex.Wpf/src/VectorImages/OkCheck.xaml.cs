using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for OkCheck.xaml
    /// </summary>
    public partial class OkCheck : UserControl
    {
        public OkCheck()
        {
            // InitializeComponent loads the vector drawing from OkCheck.xaml; removing it leaves
            // the control empty.
            InitializeComponent();
        }
    }
}
