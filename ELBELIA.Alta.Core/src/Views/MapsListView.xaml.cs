using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Mvvm.ViewModel;


namespace ELBELIA.Alta.Views
{
	/// <summary>
	/// Interaction logic for MapsListView.xaml
	/// </summary>
	[AutoView(typeof(MapListViewModel))]
	public partial class MapsListView : IView<MapListViewModel>, IWinView<MapListViewModel>
	{
        #region Constructor(s)

        /// <summary>
        /// Starts the list at a 120 unit floor so it has usable height before any layout pass has
        /// measured it.
        /// </summary>
        public MapsListView()
		{
			InitializeComponent();
            this.MapsList.MinHeight = 120;
		}

        #endregion
        /// <summary>
        /// When the settings panel loads, the floor becomes the measured height rounded up, so the
        /// list never shrinks below its first laid-out size. Math.Ceiling turns, for example, 187.3
        /// into 188, which keeps a fractional shortfall from clipping the last row.
        /// </summary>
        private void SettingsPanelLoaded(object sender, RoutedEventArgs e)
        {
            this.MapsList.MinHeight = Math.Ceiling(this.MapsList.ActualHeight);
        }

        #region IView<T> Members
		private MapListViewModel? _boundViewModel;

		/// <summary>
		/// The View model that is bound to this view
		/// </summary>
		public MapListViewModel? ViewModel =>
			_boundViewModel ?? SafeCastDataContext();

		/// <summary>
		/// Return the View Model Bound to this view
		/// </summary>
		IViewModel? IView.ViewModel => ViewModel;

        /// <summary>
        /// Bind to the specified view model
        /// </summary>
        /// <param name="viewModel"></param>
        public void BindViewModel(MapListViewModel viewModel)
		{
			// Unhooks from whichever model is current first, including one found only through
			// DataContext, so that rebinding never leaves the old model raising events into this
			// view.
			if (ViewModel != null)
			{
				ViewModel.Disposed -= WhenViewModelDisposed;
				ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
			}

			// DataContext is a dependency property and may only be set on the dispatcher thread.
			// Off that thread, the same steps are marshalled through a synchronous Invoke.
			if (Dispatcher.CheckAccess())
			{
				// The explicit field wins over DataContext in ViewModel, so it is set before
				// DataContext to keep both pointing at the same model.
				_boundViewModel = viewModel;
                // set the data context on the view to match; if null that's fine too
                DataContext = viewModel;
				// if the view model is not disposed, we should watch for it
				if (viewModel != null)
				{
					viewModel.Disposed += WhenViewModelDisposed;
					viewModel.PropertyChanged += WhenViewModelPropertyChanged;
				}
			}
			else
			{
				// The same steps as the on-thread branch. Invoke blocks until they finish, so the
				// binding is in place when this method returns.
				Dispatcher.Invoke(() =>
				{
					_boundViewModel = viewModel;
                    // set the data context on the view to match; if null that's fine too
                    DataContext = viewModel;
					// if the view model is not disposed, we should watch for it
					if (viewModel != null)
					{
						viewModel.Disposed += WhenViewModelDisposed;
						viewModel.PropertyChanged += WhenViewModelPropertyChanged;
					}
				});
			}
		}

		/// <summary>
		/// Cast the data context (if it is not null) to the type of the view model. If that fails
		/// then return null;
		/// </summary>
		/// <returns>Null or the view model of the reqested type</returns>
		private MapListViewModel? SafeCastDataContext()
		{
			// if we can, avoid a disphack invoke
			if (Dispatcher.CheckAccess())
				return DataContext as MapListViewModel;

			// DataContext can only be read on the dispatcher thread, so callers on other threads
			// wait here for the UI thread.
			return Dispatcher.Invoke(() => DataContext as MapListViewModel);
		}

		/// <summary>
		/// Set the view as the newly supplied view model.
		/// </summary>
		/// <param name="viewModel">view model to bind to self</param>
		void IView.BindViewModel(IViewModel viewModel)
		{
			// Casts to the type that is being bound to.
			BindViewModel((MapListViewModel)viewModel);
		}

		/// <summary>
		/// Clean up the view model when it gets disposed.
		/// </summary>
		/// <param name="sender">the sender of the message</param>
		/// <param name="e"></param>
		private void WhenViewModelDisposed(object? sender, EventArgs e)
		{
			// we only want to listen to a disposed code once...
			if (!(sender is MapListViewModel model))
				return;

			// stop listening to it
			model.Disposed -= WhenViewModelDisposed;
		}
        /// <summary>
        /// Handle property changes of the bound view model
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // No property is handled yet. The type check keeps events from any other sender out of
            // future handling.
            if (sender is not MapListViewModel)
                return;
        }
        #endregion

        #region Implementation of IWinView

        /// <summary>
        /// These explicit members forward the IWinView contract to the inherited WPF members of the
        /// same name, letting callers size, place and observe the view without depending on WPF
        /// types directly.
        /// </summary>
        double IWinView.ActualHeight => ActualHeight;
        double IWinView.ActualWidth => ActualWidth;
        double IWinView.Height { get => Height; set => Height = value; }
        HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }
        bool IWinView.IsFocused => IsFocused;
        bool IWinView.IsVisible => IsVisible;
        Thickness IWinView.Margin { get => Margin; set => Margin = value; }
        double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }
        double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }
        double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }
        double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }
        object? IWinView.Tag { get => Tag; set => Tag = value; }
        VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
        Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
        double IWinView.Width { get => Width; set => Width = value; }
        bool IWinView.IsLoaded => IsLoaded;

        /// <summary>
        /// Event accessors pass handlers straight through, so removing through the interface
        /// detaches the same delegate from the WPF event.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add => DataContextChanged += value;
            remove => DataContextChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => IsVisibleChanged += value;
            remove => IsVisibleChanged -= value;
        }

        event MouseButtonEventHandler IWinView.MouseDown
        {
            add => MouseDown += value;
            remove => MouseDown -= value;
        }

        event MouseButtonEventHandler IWinView.MouseUp
        {
            add => MouseUp += value;
            remove => MouseUp -= value;
        }

        event RoutedEventHandler IWinView.Loaded
        {
            add => Loaded += value;
            remove => Loaded -= value;
        }

        #endregion
    }
}
