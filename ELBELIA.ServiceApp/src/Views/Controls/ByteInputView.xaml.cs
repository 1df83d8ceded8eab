/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ELBELIA.ServiceApp.Views.Controls
{
    public partial class ByteInputView : UserControl
    {
        public ByteInputView() => this.InitializeComponent();
    }
}
