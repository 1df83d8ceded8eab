namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Undo.xaml
    /// </summary>
    public partial class Undo
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public Undo()
        {
            InitializeComponent();
        }
    }
}
