namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for ZoomOut.xaml
    /// </summary>
    public partial class ZoomOut
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public ZoomOut()
        {
            InitializeComponent();
        }
    }
}
