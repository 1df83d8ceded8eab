namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for ZoomIn.xaml
    /// </summary>
    public partial class ZoomIn
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public ZoomIn()
        {
            InitializeComponent();
        }
    }
}
