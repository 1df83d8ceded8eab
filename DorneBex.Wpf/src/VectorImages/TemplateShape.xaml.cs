namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for TemplateShape.xaml
    /// </summary>
    public partial class TemplateShape
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public TemplateShape()
        {
            InitializeComponent();
        }
    }
}
