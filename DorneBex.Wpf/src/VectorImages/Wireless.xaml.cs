namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Wireless.xaml
    /// </summary>
    public partial class Wireless
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public Wireless()
        {
            InitializeComponent();
        }
    }
}
