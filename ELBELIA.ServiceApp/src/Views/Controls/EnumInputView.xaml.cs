/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System.Windows.Controls;

namespace ELBELIA.ServiceApp.Views.Controls
{
    public partial class EnumInputView : UserControl
    {
        public EnumInputView() => this.InitializeComponent();
    }
}
