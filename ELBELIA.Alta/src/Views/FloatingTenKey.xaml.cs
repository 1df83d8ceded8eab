using System.Windows;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views;

/// <summary>
/// The ten key pad that floats over the main window while a note is typed.
/// </summary>
public partial class FloatingTenKey : Window, IFloatingTenKey
{
    public FloatingTenKey(TenKeyViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.AttachToWindow(this);
    }

    public TenKeyViewModel? ViewModel => DataContext as TenKeyViewModel;
}
