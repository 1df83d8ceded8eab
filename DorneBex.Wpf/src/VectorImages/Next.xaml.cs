using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Next.xaml
    /// </summary>
    public partial class Next : UserControl
    {
        public Next()
        {
            // InitializeComponent loads the vector drawing from Next.xaml; removing it leaves the
            // control empty.
            InitializeComponent();
        }
    }
}
