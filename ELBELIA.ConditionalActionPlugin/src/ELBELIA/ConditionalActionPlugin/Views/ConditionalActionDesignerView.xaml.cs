/*
 * Code-behind that ties a ConditionalActionDesignerViewModel to the designer view through
 * DataContext. ViewModel prefers the view model passed to BindViewModel, else casts DataContext on
 * the UI thread. BindViewModel first detaches handlers from the current view model. It then sets
 * the field and DataContext on the dispatcher thread and hooks the new view model's Disposed and
 * PropertyChanged events.
 */
using ELBELIA.ConditionalActionPlugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.ConditionalActionPlugin.Views;

[AutoView(typeof(ConditionalActionDesignerViewModel))]
public partial class ConditionalActionDesignerView : IWinView<ConditionalActionDesignerViewModel>
{
	private ConditionalActionDesignerViewModel? _boundViewModel;

	public ConditionalActionDesignerView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Before any BindViewModel call, this is whatever DataContext holds, or null if DataContext is
	/// some other type.
	/// </summary>
	public ConditionalActionDesignerViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();


	#region IView Implementation

	IViewModel IView.ViewModel {
		get { return ViewModel; }
	}

	/// <summary>
	/// Handlers are removed before new ones are added, so rebinding the same view model leaves one
	/// subscription of each. Passing null clears DataContext and attaches nothing.
	/// </summary>
	public void BindViewModel(ConditionalActionDesignerViewModel viewModel)
	{
		if (ViewModel is not null)
		{
			ViewModel.Disposed -= WhenViewModelDisposed;
			ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
		}

		if (Dispatcher.CheckAccess())
		{
			_boundViewModel = viewModel;
			DataContext = viewModel;
			if (viewModel is not null)
			{
				viewModel.Disposed += WhenViewModelDisposed;
				viewModel.PropertyChanged += WhenViewModelPropertyChanged;
			}
		}
		else
		{
			void SetViewModel()
			{
				_boundViewModel = viewModel;
				DataContext = viewModel;
				if (viewModel is not null)
				{
					viewModel.Disposed += WhenViewModelDisposed;
					viewModel.PropertyChanged += WhenViewModelPropertyChanged;
				}
			}

			// Dispatcher.Invoke blocks the caller until the UI thread has run SetViewModel.
			Dispatcher.Invoke((Action)SetViewModel);
		}
	}

	private ConditionalActionDesignerViewModel? SafeCastDataContext()
	{
		if (Dispatcher.CheckAccess())
		{
			return DataContext as ConditionalActionDesignerViewModel;
		}

		// DataContext belongs to a WPF dependency object, so it is read on its dispatcher thread.
		return Dispatcher.Invoke(() => DataContext as ConditionalActionDesignerViewModel);
	}

	void IView.BindViewModel(IViewModel viewModel)
	{
		// A view model of another type makes this cast throw InvalidCastException.
		BindViewModel((ConditionalActionDesignerViewModel)viewModel);
	}

	/// <summary>
	/// Only the Disposed handler is removed here; the field and DataContext still hold the view
	/// model.
	/// </summary>
	private void WhenViewModelDisposed(object? sender, EventArgs e)
	{
		if (sender is not ConditionalActionDesignerViewModel viewModel)
		{
			return;
		}

		viewModel.Disposed -= WhenViewModelDisposed;
	}

	private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
	}

	#endregion
}
