/*
 * Code-behind for a WPF user control that shows account details and lets the user make another
 * account active or sign it out from a button's context menu. BindViewModel attaches a view model:
 * it detaches this control's handlers from whatever ViewModel currently resolves to, then stores
 * the new instance, makes it the DataContext and attaches handlers, switching to the UI thread
 * when called from another thread. ViewModel prefers the stored instance and falls back to the
 * DataContext, so the menu handlers reach the view model either way. The explicit IWinView members
 * pass straight through to the control's own layout properties and events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;

using DorneBex.Core;
using DorneBex.Wpf;
using DorneBex.Licensing.Model;
using ELBELIA.Alta.ViewModels.Licensing;
using DorneBex.Mvvm.ViewModel;

using Button = System.Windows.Controls.Button;

namespace ELBELIA.Alta.Views.Licensing;

[AutoView(typeof(AccountDetailsViewModel))]
public partial class AccountDetails : UserControl, IWinView<AccountDetailsViewModel>
{
    #region additional constructors

    public AccountDetails()
    {
        InitializeComponent();
    }

    #endregion // additional constructors

    #region public properties

    /// <summary>
    /// Assigned only inside BindViewModel, on the UI thread; it stays null when the view model
    /// reaches this control purely through XAML or DataContext inheritance.
    /// </summary>
    private AccountDetailsViewModel? _boundViewModel;
    public AccountDetailsViewModel? ViewModel
    {
        get
        {
            // A bound instance wins even if DataContext is replaced later; otherwise the current
            // DataContext is cast, which yields null when it holds any other type.
            return _boundViewModel ?? SafeCastDataContext();
        }
    }

    /// <summary>
    /// Gives callers that only know the IView contract the same instance as the typed property, or
    /// null.
    /// </summary>
    DorneBex.Mvvm.ViewModel.IViewModel? DorneBex.Mvvm.IView.ViewModel
    {
        get
        {
            return this.ViewModel;
        }
    }

    #endregion // public properties

    #region public methods
    /// <summary>
    /// Callable from any thread; a null argument clears both _boundViewModel and the local
    /// DataContext and attaches nothing, after which ViewModel returns null.
    /// </summary>
    public void BindViewModel(AccountDetailsViewModel viewModel)
    {
        // Unbind from the last view model we were bound to.
        if (this.ViewModel != null)
        {
            // This must happen before _boundViewModel is overwritten, because ViewModel reads that
            // field. Binding the same instance twice detaches and then reattaches, leaving one
            // subscription of each handler rather than two.
            this.ViewModel.Disposed -= WhenViewModelDisposed;
            this.ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // Now update our bound view model property to match the new data context.
        if (this.Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            // WPF objects may only be touched on their dispatcher's thread, which is why this
            // assignment sits behind CheckAccess or inside Invoke.
            this.DataContext = viewModel;

            // Now, hook this view model to respond to important changes.
            if (viewModel != null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            // Dispatcher.Invoke blocks the caller until the UI thread has run this delegate, so
            // the binding is complete when BindViewModel returns.
            this.Dispatcher.Invoke(delegate
            {
                _boundViewModel = viewModel;
                this.DataContext = viewModel;

                // Now, hook this view model to respond to important changes.
                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    /// <summary>
    /// DataContext is read on the UI thread, marshalling synchronously when needed, because reading
    /// a dependency property from another thread throws.
    /// </summary>
    private AccountDetailsViewModel? SafeCastDataContext()
    {
        if (this.Dispatcher.CheckAccess())
        {
            return this.DataContext as AccountDetailsViewModel;
        }

        return this.Dispatcher.Invoke(() => this.DataContext as AccountDetailsViewModel);
    }

    /// <summary>
    /// A view model of any other type makes the cast throw InvalidCastException; null passes the
    /// cast and unbinds.
    /// </summary>
    void DorneBex.Mvvm.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel)
        => this.BindViewModel(( AccountDetailsViewModel ) viewModel);

    #endregion // public methods

    #region private methods

    private void OnMouseDownOtherAccount(object sender, RoutedEventArgs e)
    {
        // The pattern matches only a Button whose ContextMenu is non-null; any other sender is
        // ignored, so a plain press opens the menu.
        if (sender is Button { ContextMenu: { } contextMenu } button)
        {
            // Setting PlacementTarget before IsOpen makes the menu position itself relative to the
            // pressed button.
            contextMenu.PlacementTarget = button;
            contextMenu.IsOpen = true;
            // Marking the event handled stops it from routing further up the element tree, so
            // ancestors do not also react to this press.
            e.Handled = true;
        }
    }

    private void OnMouseDownSetOtherAccountAsActive(object sender, RoutedEventArgs e)
    {
        // Each menu item's DataContext carries the UserAccount it stands for; items with any other
        // DataContext do nothing.
        if (sender is MenuItem menuItem && menuItem.DataContext is UserAccount userAccount)
        {
            // SafeFireAndForget starts the task without awaiting it, so this handler returns at
            // once while the view model switches accounts.
            this.ViewModel.SetOtherAccountAsActive(userAccount)
                .SafeFireAndForget();
        }
    }

    private void OnMowDownSignOutOtherAccount(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem && menuItem.DataContext is UserAccount userAccount)
        {
            // Same shape as the handler above: the task runs unawaited and the UI thread is not
            // held while the account signs out.
            this.ViewModel.LogoutAccount(userAccount)
                .SafeFireAndForget();
        }
    }

    void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not AccountDetailsViewModel viewModel)
        {
            return;
        }

        // Only the Disposed subscription is removed here; _boundViewModel still refers to the
        // disposed instance until BindViewModel is called again.
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    /// <summary>
    /// The body only filters by sender type and returns, so no property change triggers any work in
    /// this control.
    /// </summary>
    void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not AccountDetailsViewModel viewModel)
        {
            return;
        }
    }

    #endregion // private methods

    #region implicit properties from View

    /// <summary>
    /// Each explicit IWinView member from here on forwards to the inherited WPF member of the same
    /// name, so code holding the interface reads and writes this control's real layout values.
    /// </summary>
    double DorneBex.Wpf.IWinView.ActualHeight
    {
        get { return this.ActualHeight; }
    }

    double DorneBex.Wpf.IWinView.ActualWidth
    {
        get { return this.ActualWidth; }
    }

    double DorneBex.Wpf.IWinView.Height
    {
        get { return this.Height; }
        set { this.Height = value; }
    }

    System.Windows.HorizontalAlignment DorneBex.Wpf.IWinView.HorizontalAlignment
    {
        get { return this.HorizontalAlignment; }
        set { this.HorizontalAlignment = value; }
    }

    bool DorneBex.Wpf.IWinView.IsFocused
    {
        get { return this.IsFocused; }
    }

    bool DorneBex.Wpf.IWinView.IsVisible
    {
        get { return this.IsVisible; }
    }

    System.Windows.Thickness DorneBex.Wpf.IWinView.Margin
    {
        get { return this.Margin; }
        set { this.Margin = value; }
    }

    double DorneBex.Wpf.IWinView.MaxHeight
    {
        get { return this.MaxHeight; }
        set { this.MaxHeight = value; }
    }

    double DorneBex.Wpf.IWinView.MaxWidth
    {
        get { return this.MaxWidth; }
        set { this.MaxWidth = value; }
    }

    double DorneBex.Wpf.IWinView.MinHeight
    {
        get { return this.MinHeight; }
        set { this.MinHeight = value; }
    }

    double DorneBex.Wpf.IWinView.MinWidth
    {
        get { return this.MinWidth; }
        set { this.MinWidth = value; }
    }

    object DorneBex.Wpf.IWinView.Tag
    {
        get { return this.Tag; }
        set { this.Tag = value; }
    }

    System.Windows.VerticalAlignment DorneBex.Wpf.IWinView.VerticalAlignment
    {
        get { return this.VerticalAlignment; }
        set { this.VerticalAlignment = value; }
    }

    System.Windows.Visibility DorneBex.Wpf.IWinView.Visibility
    {
        get { return this.Visibility; }
        set { this.Visibility = value; }
    }

    double DorneBex.Wpf.IWinView.Width
    {
        get { return this.Width; }
        set { this.Width = value; }
    }

    bool DorneBex.Wpf.IWinView.IsLoaded
    {
        get { return this.IsLoaded; }
    }

    /// <summary>
    /// Adding or removing through the interface acts on the control's own event, so a handler added
    /// through IWinView can be removed through either path.
    /// </summary>
    event System.Windows.DependencyPropertyChangedEventHandler DorneBex.Wpf.IWinView.DataContextChanged
    {
        add { this.DataContextChanged += value; }
        remove { this.DataContextChanged -= value; }
    }

    event System.Windows.DependencyPropertyChangedEventHandler DorneBex.Wpf.IWinView.IsVisibleChanged
    {
        add { this.IsVisibleChanged += value; }
        remove { this.IsVisibleChanged -= value; }
    }

    event System.Windows.Input.MouseButtonEventHandler DorneBex.Wpf.IWinView.MouseDown
    {
        add { this.MouseDown += value; }
        remove { this.MouseDown -= value; }
    }

    event System.Windows.Input.MouseButtonEventHandler DorneBex.Wpf.IWinView.MouseUp
    {
        add { this.MouseUp += value; }
        remove { this.MouseUp -= value; }
    }

    event System.Windows.RoutedEventHandler DorneBex.Wpf.IWinView.Loaded
    {
        add { this.Loaded += value; }
        remove { this.Loaded -= value; }
    }
    #endregion // implicit properties from View
}
