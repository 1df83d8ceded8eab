/*
 * User control whose XAML can bind to two dependency properties: a command to run and the text to
 * show. Both read and write through the WPF property system, so they can be set from styles,
 * bindings or code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ELBELIA.ServiceApp.Views.Controls;

public partial class ButtonInputView : UserControl
{
    public ButtonInputView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Defaults to null, so the control has no command until one is bound.
    /// </summary>
    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register
    (
        nameof(Command), typeof(ICommand), typeof(ButtonInputView), new PropertyMetadata(null)
    );

    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register
    (
        nameof(Text), typeof(string), typeof(ButtonInputView), new PropertyMetadata(string.Empty)
    );

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
