/*
 * Templated overlay control whose dependency properties hold header, main and footer content, plus
 * commands and visibilities for back, close and OK buttons, for its default style to show.
 * BindViewModel stores a view model in _boundViewModel and DataContext and subscribes to its
 * Disposed and PropertyChanged events. When nothing is bound, ViewModel falls back to DataContext.
 * Work on the bound model or DataContext moves to the UI thread through the Dispatcher when called
 * from another thread. The IWinView members map one-to-one onto FrameworkElement members and
 * events.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf.Views;

[AutoView(typeof(IViewModel))]
public class LightboxView : ContentControl, IView<IViewModel>, IView, IWinView<IViewModel>, IWinView
{
	public static readonly DependencyProperty BackButtonVisibilityProperty;

	public static readonly DependencyProperty BackCommandProperty;

	public static readonly DependencyProperty CloseButtonVisibilityProperty;

	public static readonly DependencyProperty CloseCommandProperty;

	public static readonly DependencyProperty FooterContentProperty;

	public static readonly DependencyProperty HeaderContentProperty;

	public static readonly DependencyProperty MainContentProperty;

	public static readonly DependencyProperty OkButtonVisibilityProperty;

	public static readonly DependencyProperty OkCommandProperty;

	public static readonly DependencyProperty OkIconProperty;

	public static readonly DependencyProperty ShowFooterProperty;

	/// <summary>
	/// Set only by BindViewModel; while it is null, ViewModel reads DataContext instead.
	/// </summary>
	private IViewModel _boundViewModel;

	public ButtonVisibility BackButtonVisibility
	{
		get => (ButtonVisibility)GetValue(BackButtonVisibilityProperty);
		set => SetValue(BackButtonVisibilityProperty, value);
	}

	public ICommand BackCommand
	{
		get => (ICommand)GetValue(BackCommandProperty);
		set => SetValue(BackCommandProperty, value);
	}

	public ButtonVisibility CloseButtonVisibility
	{
		get => (ButtonVisibility)GetValue(CloseButtonVisibilityProperty);
		set => SetValue(CloseButtonVisibilityProperty, value);
	}

	public ICommand CloseCommand
	{
		get => (ICommand)GetValue(CloseCommandProperty);
		set => SetValue(CloseCommandProperty, value);
	}

	public object FooterContent
	{
		get => GetValue(FooterContentProperty);
		set => SetValue(FooterContentProperty, value);
	}

	public object HeaderContent
	{
		get => GetValue(HeaderContentProperty);
		set => SetValue(HeaderContentProperty, value);
	}

	public object MainContent
	{
		get => GetValue(MainContentProperty);
		set => SetValue(MainContentProperty, value);
	}

	public ButtonVisibility OkButtonVisibility
	{
		get => (ButtonVisibility)GetValue(OkButtonVisibilityProperty);
		set => SetValue(OkButtonVisibilityProperty, value);
	}

	public ICommand OkCommand
	{
		get => (ICommand)GetValue(OkCommandProperty);
		set => SetValue(OkCommandProperty, value);
	}

	public AppIcon OkIcon
	{
		get => (AppIcon)GetValue(OkIconProperty);
		set => SetValue(OkIconProperty, value);
	}

	public bool ShowFooter
	{
		get => (bool)GetValue(ShowFooterProperty);
		set => SetValue(ShowFooterProperty, value);
	}

	/// <summary>
	/// If no model is bound and the caller is off the UI thread, reading this blocks on a
	/// dispatcher call.
	/// </summary>
	public IViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

	IViewModel IView.ViewModel => ViewModel;

	static LightboxView()
	{
		BackButtonVisibilityProperty = DependencyProperty.Register("BackButtonVisibility", typeof(ButtonVisibility), typeof(LightboxView), new PropertyMetadata(ButtonVisibility.Default));
		BackCommandProperty = DependencyProperty.Register("BackCommand", typeof(ICommand), typeof(LightboxView), new PropertyMetadata((object)null));
		CloseButtonVisibilityProperty = DependencyProperty.Register("CloseButtonVisibility", typeof(ButtonVisibility), typeof(LightboxView), new PropertyMetadata(ButtonVisibility.Default));
		CloseCommandProperty = DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(LightboxView), new PropertyMetadata((object)null));
		FooterContentProperty = DependencyProperty.Register("FooterContent", typeof(object), typeof(LightboxView), new PropertyMetadata((object)null));
		HeaderContentProperty = DependencyProperty.Register("HeaderContent", typeof(object), typeof(LightboxView), new PropertyMetadata((object)null));
		MainContentProperty = DependencyProperty.Register("MainContent", typeof(object), typeof(LightboxView), new PropertyMetadata((object)null));
		OkButtonVisibilityProperty = DependencyProperty.Register("OkButtonVisibility", typeof(ButtonVisibility), typeof(LightboxView), new PropertyMetadata(ButtonVisibility.Default));
		OkCommandProperty = DependencyProperty.Register("OkCommand", typeof(ICommand), typeof(LightboxView), new PropertyMetadata((object)null));
		// OK defaults to the CheckCircle icon, and all three button visibilities default to
		// ButtonVisibility.Default.
		OkIconProperty = DependencyProperty.Register("OkIcon", typeof(AppIcon), typeof(LightboxView), new PropertyMetadata(AppIcon.CheckCircle));
		// ShowFooter starts true, binds two-way by default and triggers a new arrange and render
		// when it changes.
		ShowFooterProperty = DependencyProperty.Register("ShowFooter", typeof(bool), typeof(LightboxView), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		DefaultStyleKeyProperty.OverrideMetadata(typeof(LightboxView), new FrameworkPropertyMetadata(typeof(LightboxView)));
		// The default background is black with alpha 143 of 255, about 56% opaque, and it dims
		// whatever lies behind. Content is stretched in both directions.
		BackgroundProperty.OverrideMetadata(typeof(LightboxView), new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(143, 0, 0, 0))));
		HorizontalContentAlignmentProperty.OverrideMetadata(typeof(LightboxView), new FrameworkPropertyMetadata(HorizontalAlignment.Stretch));
		VerticalContentAlignmentProperty.OverrideMetadata(typeof(LightboxView), new FrameworkPropertyMetadata(VerticalAlignment.Stretch));
	}

	public void BindViewModel(IViewModel viewModel)
	{
		// Detaches from whatever ViewModel returns now, which may be the DataContext rather than a
		// bound model; this step runs on the calling thread.
		if (ViewModel != null)
		{
			ViewModel.Disposed -= WhenViewModelDisposed;
			ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
		}

		// On the UI thread the model is stored and subscribed at once; from other threads the same
		// steps run through Dispatcher.Invoke, which waits for them.
		if (Dispatcher.CheckAccess())
		{
			_boundViewModel = viewModel;
			base.DataContext = viewModel;

			// Passing null clears the stored model and DataContext and subscribes to nothing.
			if (viewModel != null)
			{
				viewModel.Disposed += WhenViewModelDisposed;
				viewModel.PropertyChanged += WhenViewModelPropertyChanged;
			}

			return;
		}

		base.Dispatcher.Invoke(delegate
		{
			_boundViewModel = viewModel;
			base.DataContext = viewModel;
			if (viewModel != null)
			{
				viewModel.Disposed += WhenViewModelDisposed;
				viewModel.PropertyChanged += WhenViewModelPropertyChanged;
			}
		});
	}

	/// <summary>
	/// Reads DataContext on the UI thread; a DataContext that is not an IViewModel gives null.
	/// </summary>
	private IViewModel SafeCastDataContext() => base.Dispatcher.CheckAccess()
										  				? base.DataContext as IViewModel
										  				: base.Dispatcher.Invoke(() => base.DataContext as IViewModel);

	/// <summary>
	/// The interface call takes the same path as the public method, including unsubscribing first
	/// and moving to the dispatcher.
	/// </summary>
	void IView.BindViewModel(IViewModel viewModel)
	{
	        BindViewModel(viewModel);
	}

	/// <summary>
	/// Removes only its Disposed handler from the disposing model; _boundViewModel, DataContext and
	/// the PropertyChanged subscription stay until BindViewModel is called again.
	/// </summary>
	private void WhenViewModelDisposed(object? sender, EventArgs e)
	{
		if (sender is not IViewModel vm)
		{
			return;
		}

		vm.Disposed -= WhenViewModelDisposed;
	}

	private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
	}

    /// <summary>
    /// Each IWinView member forwards to the FrameworkElement member of the same name, so callers
    /// holding the interface read and set this control directly.
    /// </summary>
    double IWinView.ActualHeight => base.ActualHeight;

    double IWinView.ActualWidth => base.ActualWidth;

    double IWinView.Height { get => base.Height; set => base.Height = value; }

    HorizontalAlignment IWinView.HorizontalAlignment { get => base.HorizontalAlignment; set => base.HorizontalAlignment = value; }

    bool IWinView.IsFocused => base.IsFocused;

    bool IWinView.IsVisible => base.IsVisible;

    Thickness IWinView.Margin { get => base.Margin; set => base.Margin = value; }

    double IWinView.MaxHeight { get => base.MaxHeight; set => base.MaxHeight = value; }

    double IWinView.MaxWidth { get => base.MaxWidth; set => base.MaxWidth = value; }

    double IWinView.MinHeight { get => base.MinHeight; set => base.MinHeight = value; }

    double IWinView.MinWidth { get => base.MinWidth; set => base.MinWidth = value; }

    object IWinView.Tag { get => base.Tag; set => base.Tag = value; }

    VerticalAlignment IWinView.VerticalAlignment { get => base.VerticalAlignment; set => base.VerticalAlignment = value; }

    Visibility IWinView.Visibility { get => base.Visibility; set => base.Visibility = value; }

    double IWinView.Width { get => base.Width; set => base.Width = value; }

    bool IWinView.IsLoaded => base.IsLoaded;

    /// <summary>
    /// Interface events add and remove handlers on the matching WPF events, so handlers receive the
    /// control's own sender and event args.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged {
	    add => base.DataContextChanged += value;
	    remove => base.DataContextChanged -= value;
    }

    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged {
	    add => base.IsVisibleChanged += value;
	    remove => base.IsVisibleChanged -= value;
    }

    event MouseButtonEventHandler IWinView.MouseDown {
	    add => base.MouseDown += value;
	    remove => base.MouseDown -= value;
    }

    event MouseButtonEventHandler IWinView.MouseUp {
	    add => base.MouseUp += value;
	    remove => base.MouseUp -= value;
    }

    event RoutedEventHandler IWinView.Loaded {
	    add => base.Loaded += value;
	    remove => base.Loaded -= value;
    }
}
