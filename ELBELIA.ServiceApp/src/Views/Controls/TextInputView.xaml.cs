using System.Windows.Controls;

namespace ELBELIA.ServiceApp.Views.Controls;

/// <summary>
/// Interaction logic for TextInputView.xaml.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="TextInputView"/> class.
/// </remarks>
public partial class TextInputView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TextInputView"/> class.
    /// Initializes the control.
    /// </summary>
    public TextInputView() => InitializeComponent();
}
