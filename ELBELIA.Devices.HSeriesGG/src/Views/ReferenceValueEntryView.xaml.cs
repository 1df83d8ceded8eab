/*
 * Entry control whose code-behind adds only three bindable dependency properties for its XAML:
 * CanProceedNext and IsReadOnly, both false by default, and LastValueCommand, null by default. It
 * runs no logic of its own and only stores what callers bind or set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ELBELIA.Devices.HSeriesGG.Views {
  public partial class ReferenceValueEntryView : UserControl {
    #region Constructors & Destructors

    public ReferenceValueEntryView() {
      InitializeComponent();
    }

    #endregion Constructors & Destructors

    #region Properties

    public bool CanProceedNext {
      get => (bool)GetValue(CanProceedNextProperty);
      set => SetValue(CanProceedNextProperty, value);
    }

    public bool IsReadOnly {
      get => (bool)GetValue(IsReadOnlyProperty);
      set => SetValue(IsReadOnlyProperty, value);
    }

    public ICommand LastValueCommand {
      get => (ICommand)GetValue(LastValueCommandProperty);
      set => SetValue(LastValueCommandProperty, value);
    }

    #endregion Properties

    #region Fields

    /// <summary>
    /// Registered with UIPropertyMetadata and no change callback, so a new value only reaches
    /// bindings in the XAML.
    /// </summary>
    public static readonly System.Windows.DependencyProperty CanProceedNextProperty =
      DependencyProperty.Register(nameof(CanProceedNext), typeof(bool),
        typeof(ReferenceValueEntryView), new UIPropertyMetadata(false));

    public static readonly System.Windows.DependencyProperty IsReadOnlyProperty =
          DependencyProperty.Register(nameof(IsReadOnly), typeof(bool),
            typeof(ReferenceValueEntryView), new UIPropertyMetadata(false));

    /// <summary>
    /// Stays null until a command is bound or set.
    /// </summary>
    public static readonly System.Windows.DependencyProperty LastValueCommandProperty =
          DependencyProperty.Register(nameof(LastValueCommand), typeof(ICommand),
            typeof(ReferenceValueEntryView), new UIPropertyMetadata(null));

    #endregion Fields
  }
}
