namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Unplugged.xaml
    /// </summary>
    public partial class Unplugged
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public Unplugged()
        {
            InitializeComponent();
        }
    }
}
