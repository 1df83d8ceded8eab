/*
 * Code-behind for a WPF user control bound to an EcuEmulatorViewModel. BindViewModel first drops
 * event subscriptions from the current view model, then stores the new one in a private field and
 * in DataContext on the dispatcher thread, and subscribes to its Disposed and PropertyChanged
 * events. ViewModel prefers the stored field and otherwise casts DataContext. The explicit
 * IWinView members pass sizes, alignment, visibility, focus state and Loaded, mouse, visibility
 * and DataContext events through to the underlying UserControl.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Devices.HSeriesGG.Views;

[AutoView(typeof(EcuEmulatorViewModel))]
public partial class EcuEmulatorView : UserControl, IView<EcuEmulatorViewModel>, IView, IWinView<EcuEmulatorViewModel>, IWinView
{
	private EcuEmulatorViewModel? _boundViewModel;

	/// <summary>
	/// Falls back to DataContext, read on the UI thread, while nothing has been bound. The result
	/// is null if DataContext is not an EcuEmulatorViewModel.
	/// </summary>
	public EcuEmulatorViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

	IViewModel IView.ViewModel => ViewModel;

	public EcuEmulatorView()
	{
		InitializeComponent();
	}

	public void BindViewModel(EcuEmulatorViewModel? viewModel)
	{
		// Unsubscribing before the new assignment means a view model bound twice, or replaced,
		// ends up with exactly one subscription from this view.
		if (ViewModel != null)
		{
			ViewModel.Disposed -= WhenViewModelDisposed;
			ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
		}
		// Setting DataContext needs the dispatcher thread. Background callers are blocked in
		// Invoke until the assignment and subscriptions have run there.
		if (base.Dispatcher.CheckAccess())
		{
			_boundViewModel = viewModel;
			base.DataContext = viewModel;
			if (viewModel != null)
			{
				viewModel.Disposed += WhenViewModelDisposed;
				viewModel.PropertyChanged += WhenViewModelPropertyChanged;
			}
		}
		else
		{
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
	}

	private EcuEmulatorViewModel? SafeCastDataContext()
	{
		// DataContext is read directly on the UI thread. Other threads wait on a synchronous
		// Invoke for the value.
		if (base.Dispatcher.CheckAccess())
		{
			return base.DataContext as EcuEmulatorViewModel;
		}
		return base.Dispatcher.Invoke(() => base.DataContext as EcuEmulatorViewModel);
	}

	void IView.BindViewModel(IViewModel? viewModel)
	{
		// A non-null argument of any other view model type makes this cast throw
		// InvalidCastException.
		BindViewModel((EcuEmulatorViewModel?)viewModel);
	}

	private void WhenViewModelDisposed(object? sender, EventArgs e)
	{
		// Removes only this view's Disposed handler from the disposed instance. The stored
		// reference and DataContext are left unchanged.
		if (sender is EcuEmulatorViewModel ecuEmulatorViewModel)
		{
			ecuEmulatorViewModel.Disposed -= WhenViewModelDisposed;
		}
	}

	private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (sender is EcuEmulatorViewModel ecuEmulatorViewModel)
		{
		}
	}

	double IWinView.ActualHeight => base.ActualHeight;

	double IWinView.ActualWidth => base.ActualWidth;

	double IWinView.Height
	{
		get
		{
			return base.Height;
		}
		set
		{
			base.Height = value;
		}
	}

	HorizontalAlignment IWinView.HorizontalAlignment
	{
		get
		{
			return base.HorizontalAlignment;
		}
		set
		{
			base.HorizontalAlignment = value;
		}
	}

	bool IWinView.IsFocused => base.IsFocused;

	bool IWinView.IsVisible => base.IsVisible;

	Thickness IWinView.Margin
	{
		get
		{
			return base.Margin;
		}
		set
		{
			base.Margin = value;
		}
	}

	double IWinView.MaxHeight
	{
		get
		{
			return base.MaxHeight;
		}
		set
		{
			base.MaxHeight = value;
		}
	}

	double IWinView.MaxWidth
	{
		get
		{
			return base.MaxWidth;
		}
		set
		{
			base.MaxWidth = value;
		}
	}

	double IWinView.MinHeight
	{
		get
		{
			return base.MinHeight;
		}
		set
		{
			base.MinHeight = value;
		}
	}

	double IWinView.MinWidth
	{
		get
		{
			return base.MinWidth;
		}
		set
		{
			base.MinWidth = value;
		}
	}

	object IWinView.Tag
	{
		get
		{
			return base.Tag;
		}
		set
		{
			base.Tag = value;
		}
	}

	VerticalAlignment IWinView.VerticalAlignment
	{
		get
		{
			return base.VerticalAlignment;
		}
		set
		{
			base.VerticalAlignment = value;
		}
	}

	Visibility IWinView.Visibility
	{
		get
		{
			return base.Visibility;
		}
		set
		{
			base.Visibility = value;
		}
	}

	double IWinView.Width
	{
		get
		{
			return base.Width;
		}
		set
		{
			base.Width = value;
		}
	}

	bool IWinView.IsLoaded => base.IsLoaded;

	event DependencyPropertyChangedEventHandler? IWinView.DataContextChanged
	{
		add
		{
			base.DataContextChanged += value;
		}
		remove
		{
			base.DataContextChanged -= value;
		}
	}

	event DependencyPropertyChangedEventHandler? IWinView.IsVisibleChanged
	{
		add
		{
			base.IsVisibleChanged += value;
		}
		remove
		{
			base.IsVisibleChanged -= value;
		}
	}

	event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseDown
	{
		add
		{
			base.MouseDown += value;
		}
		remove
		{
			base.MouseDown -= value;
		}
	}

	event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseUp
	{
		add
		{
			base.MouseUp += value;
		}
		remove
		{
			base.MouseUp -= value;
		}
	}

	event RoutedEventHandler? IWinView.Loaded
	{
		add
		{
			base.Loaded += value;
		}
		remove
		{
			base.Loaded -= value;
		}
	}
}
