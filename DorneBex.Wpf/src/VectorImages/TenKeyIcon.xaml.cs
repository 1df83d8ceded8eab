namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for TenKeyIcon.xaml
    /// </summary>
    public partial class TenKeyIcon
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public TenKeyIcon()
        {
            InitializeComponent();
        }
    }
}
