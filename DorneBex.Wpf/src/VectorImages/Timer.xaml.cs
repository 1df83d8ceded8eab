namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Timer.xaml
    /// </summary>
    public partial class Timer
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML, so the shape exists only after this call.
        /// </summary>
        public Timer()
        {
            InitializeComponent();
        }
    }
}
