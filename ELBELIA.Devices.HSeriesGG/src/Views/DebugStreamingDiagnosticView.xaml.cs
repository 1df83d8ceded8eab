/*
 * Code-behind for a WPF user control that shows debug streaming diagnostics and is tied to a
 * DebugStreamingDiagnosticViewModel. BindViewModel attaches the view model on the UI thread,
 * setting both a private field and DataContext, and subscribes to its Disposed and PropertyChanged
 * events. The ViewModel property reads that field first and falls back to DataContext. The
 * explicit IWinView members forward sizing, layout, visibility and input events straight to the
 * underlying UserControl, so callers can handle the view through the framework interface.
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

[AutoView(typeof(DebugStreamingDiagnosticViewModel))]
public partial class DebugStreamingDiagnosticView : UserControl, IView<DebugStreamingDiagnosticViewModel>, IView, IWinView<DebugStreamingDiagnosticViewModel>, IWinView
{
	/// <summary>
	/// Set only by BindViewModel, always on the UI thread. While it is null, ViewModel reads
	/// DataContext instead.
	/// </summary>
	private DebugStreamingDiagnosticViewModel? _boundViewModel;

	/// <summary>
	/// If no view model was bound through BindViewModel, the value comes from DataContext via
	/// SafeCastDataContext. That path can return null when DataContext holds some other type.
	/// </summary>
	public DebugStreamingDiagnosticViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

	IViewModel IView.ViewModel => ViewModel;

	public DebugStreamingDiagnosticView()
	{
		InitializeComponent();
	}

	private static ScrollViewer? FindParentScrollViewer(FrameworkElement? view)
	{
		while (true)
		{
			if (view == null)
			{
				return null;
			}
			if (view is ScrollViewer result)
			{
				return result;
			}
			if (view.Parent == null && view.TemplatedParent != null)
			{
				view = view.TemplatedParent as FrameworkElement;
			}
			else
			{
				view = view.Parent as FrameworkElement;
			}
		}
	}

	private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		TextBox textBox = (TextBox)sender;
		textBox.Focus();
		textBox.CaretIndex = textBox.Text.Length;
		textBox.ScrollToEnd();
	}

	public void BindViewModel(DebugStreamingDiagnosticViewModel? viewModel)
	{
		// Event handlers are removed from the view model found now, whether held in the field or
		// in DataContext, before the new one is attached. Rebinding therefore does not leave
		// duplicate subscriptions.
		if (ViewModel != null)
		{
			ViewModel.Disposed -= WhenViewModelDisposed;
			ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
		}
		// DataContext is a dependency property that may only be set on the control's dispatcher
		// thread. Calls from other threads are marshalled synchronously with Invoke, so the
		// binding is complete when BindViewModel returns.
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

	private DebugStreamingDiagnosticViewModel? SafeCastDataContext()
	{
		// Reading DataContext also needs dispatcher access, so off-thread reads block on Invoke
		// until the UI thread answers.
		if (base.Dispatcher.CheckAccess())
		{
			return base.DataContext as DebugStreamingDiagnosticViewModel;
		}
		return base.Dispatcher.Invoke(() => base.DataContext as DebugStreamingDiagnosticViewModel);
	}

	void IView.BindViewModel(IViewModel? viewModel)
	{
		// The cast throws InvalidCastException for any view model of another type. Null passes
		// through and clears the binding.
		BindViewModel((DebugStreamingDiagnosticViewModel?)viewModel);
	}

	private void WhenViewModelDisposed(object? sender, EventArgs e)
	{
		// Only the Disposed handler is detached here. The field, DataContext and the
		// PropertyChanged subscription stay as they were.
		if (sender is DebugStreamingDiagnosticViewModel debugStreamingDiagnosticViewModel)
		{
			debugStreamingDiagnosticViewModel.Disposed -= WhenViewModelDisposed;
		}
	}

	private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (sender is DebugStreamingDiagnosticViewModel debugStreamingDiagnosticViewModel)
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
