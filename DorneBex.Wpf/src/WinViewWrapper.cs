using System;
using System.Windows;
using System.Windows.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf;

/// <summary>
/// Wraps a FrameworkElement as an IView, using the wrapped element for
/// dependency property forwarding.
/// </summary>
public class WinViewWrapper : IWinView
{
    /// <param name="element">The WPF element to wrap.</param>
    /// <exception cref="ArgumentNullException"><paramref name="element"/> is null.</exception>
    public WinViewWrapper(FrameworkElement element)
    {
        Element = element ?? throw new ArgumentNullException(nameof(element));
    }

    /// <summary>
    /// The wrapped WPF element used for dependency property forwarding.
    /// </summary>
    public FrameworkElement Element { get; }

    /// <summary>
    /// Each member below forwards to Element, so state and handlers live on the wrapped element,
    /// not on the wrapper.
    /// </summary>
    public bool IsEnabled
    {
	    get => Element.IsEnabled;
	    set => Element.IsEnabled = value;
    }
    public event DependencyPropertyChangedEventHandler IsVisibleChanged
    {
	    add => Element.IsVisibleChanged += value;
	    remove => Element.IsVisibleChanged -= value;
    }
    public VerticalAlignment VerticalAlignment
    {
	    get => Element.VerticalAlignment;
	    set => Element.VerticalAlignment = value;
    }
    public Thickness Margin
    {
	    get => Element.Margin;
	    set => Element.Margin = value;
    }
    public bool IsFocused => Element.IsFocused;
    public HorizontalAlignment HorizontalAlignment
    {
	    get => Element.HorizontalAlignment;
	    set => Element.HorizontalAlignment = value;
    }
    public double Height
    {
	    get => Element.Height;
	    set => Element.Height = value;
    }
    public double MinWidth
    {
	    get => Element.MinWidth;
	    set => Element.MinWidth = value;
    }
    public double MinHeight
    {
	    get => Element.MinHeight;
	    set => Element.MinHeight = value;
    }
    public double MaxWidth
    {
	    get => Element.MaxWidth;
	    set => Element.MaxWidth = value;
    }
    public double MaxHeight
    {
	    get => Element.MaxHeight;
	    set => Element.MaxHeight = value;
    }
    public Visibility Visibility
    {
	    get => Element.Visibility;
	    set => Element.Visibility = value;
    }
    public double Width
    {
	    get => Element.Width;
	    set => Element.Width = value;
    }
    public object? Tag
    {
	    get => Element.Tag;
	    set => Element.Tag = value;
    }
    public event MouseButtonEventHandler MouseDown
    {
	    add => Element.MouseDown += value;
	    remove => Element.MouseDown -= value;
    }
    public event MouseEventHandler MouseEnter
    {
	    add => Element.MouseEnter += value;
	    remove => Element.MouseEnter -= value;
    }
    public event MouseEventHandler MouseLeave
    {
	    add => Element.MouseLeave += value;
	    remove => Element.MouseLeave -= value;
    }
    public event MouseButtonEventHandler MouseUp
    {
	    add => Element.MouseUp += value;
	    remove => Element.MouseUp -= value;
    }
    /// <summary>
    /// Handlers attach to Element; the sender they receive is the element, not this wrapper.
    /// </summary>
    public event RoutedEventHandler Loaded
    {
	    add => Element.Loaded += value;
	    remove => Element.Loaded -= value;
    }
    public bool IsVisible => Element.IsVisible;
    /// <summary>
    /// Gets or sets the WPF DataContext of the wrapped element.
    /// </summary>
    public object? DataContext
    {
	    get => Element.DataContext;
	    set => Element.DataContext = value;
    }
    /// <summary>
    /// Binds the view model to both the wrapped element's DataContext and the
    /// internal ViewModel property. If the wrapped element also implements
    /// IView, its BindViewModel is called to preserve its own logic; otherwise
    /// DataContext is set directly.
    /// </summary>
    /// <param name="viewModel">The view model to bind.</param>
    public void BindViewModel(IViewModel? viewModel)
    {
	    // An element that is itself an IView keeps its own binding logic instead of only getting
	    // DataContext set.
	    if (Element is IView innerView)
	    {
		    innerView.BindViewModel(viewModel);
	    }
	    else
	    {
		    Element.DataContext = viewModel;
	    }
	    // Set after the inner bind so ViewModel reflects the last requested model, even when it is
	    // null.
	    ViewModel = viewModel;
    }
    /// <summary>
    /// Gets the currently bound view model.
    /// </summary>
    public IViewModel? ViewModel { get; private set; }
    public bool IsLoaded => Element.IsLoaded;
    public event DependencyPropertyChangedEventHandler DataContextChanged
    {
	    add => Element.DataContextChanged += value;
	    remove => Element.DataContextChanged -= value;
    }
    public double ActualWidth => Element.ActualWidth;
    public double ActualHeight => Element.ActualHeight;

    /// <summary>
    /// Returns an IWinView for the given element. If the element already
    /// implements IWinView, it is returned directly. Otherwise, a new
    /// WinViewWrapper is created to wrap it.
    /// </summary>
    /// <param name="element">The WPF element to wrap or return.</param>
    /// <returns>An IWinView instance.</returns>
    public static IWinView Wrap(FrameworkElement element)
    {
        // Returning an existing IWinView avoids wrapping a view twice, which would route
        // BindViewModel through a second layer.
        return element is IWinView winView ? winView : new WinViewWrapper(element);
    }
}
