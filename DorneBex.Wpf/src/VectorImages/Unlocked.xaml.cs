namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Unlocked.xaml
    /// </summary>
    public partial class Unlocked
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public Unlocked()
        {
            InitializeComponent();
        }
    }
}
