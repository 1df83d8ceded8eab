using System.Windows.Controls;

namespace ELBELIA.ServiceApp.Views.Controls;

/// <summary>
/// Interaction logic for NumericInputView.xaml.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="NumericInputView"/> class.
/// </remarks>
public partial class NumericInputView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NumericInputView"/> class.
    /// Initializes the control.
    /// </summary>
    public NumericInputView()
    {
        // Loads the empty XAML body; the control declares no elements, bindings or handlers of its
        // own.
        InitializeComponent();
    }
}
