namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Unplugged2.xaml
    /// </summary>
    public partial class Unplugged2
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public Unplugged2()
        {
            InitializeComponent();
        }
    }
}
