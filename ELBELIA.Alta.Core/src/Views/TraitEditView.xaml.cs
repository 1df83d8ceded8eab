using System.Windows.Controls;

namespace ELBELIA.Alta.Views
{
    /// <summary>
    /// Interaction logic for TraitEditView.xaml
    /// </summary>
    public partial class TraitEditView : UserControl
    {
        #region Constructors

        /// <summary>
        /// Constructor for TraitEditView.
        /// </summary>
        public TraitEditView()
        {
            // Layout and bindings live entirely in the XAML; this class adds no behaviour.
            this.InitializeComponent();
        }
        #endregion
    }
}
