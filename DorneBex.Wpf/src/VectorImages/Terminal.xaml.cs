namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Terminal.xaml
    /// </summary>
    public partial class Terminal
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public Terminal()
        {
            InitializeComponent();
        }
    }
}
