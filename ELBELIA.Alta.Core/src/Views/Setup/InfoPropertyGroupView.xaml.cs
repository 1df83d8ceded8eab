/*
 * Connects a WPF user control to an InfoPropertyGroupViewModel and exposes the control through the
 * IWinView interface. BindViewModel stores the model both in a private field and as the
 * DataContext, and moves that work onto the control's dispatcher thread when it is called from
 * another thread. The ViewModel getter returns the field first and otherwise casts the
 * DataContext, so a model that arrived only through data binding is still found. Handlers on the
 * current model are removed before a new one is attached, and the explicit IWinView members
 * forward to the inherited WPF members of the same name.
 */
using System.Windows;
using System.Windows.Controls;

using DorneBex.Core;
using DorneBex.Wpf;

using ELBELIA.Alta.ViewModels.Setup;

namespace ELBELIA.Alta.Views.Setup
{
    [AutoView(typeof(InfoPropertyGroupViewModel))]
    public partial class InfoPropertyGroupView : UserControl, IWinView<InfoPropertyGroupViewModel>
    {
        ////////////////////////////////////////////////////////////////
        // Constructors
        ////////////////////////////////////////////////////////////////

        /// <summary>
        /// Constructor
        /// </summary>
        public InfoPropertyGroupView()
        {
            // Builds the visual tree declared in the matching XAML; elements named in that markup
            // are null until this call has run.
            InitializeComponent();
        }

        ////////////////////////////////////////////////////////////////
        // IWinView
        ////////////////////////////////////////////////////////////////

        public InfoPropertyGroupViewModel ViewModel
            => _boundViewModel ?? SafeCastDataContext();

        /// <summary>
        /// Callers that hold the view only as the non-generic IView get the same typed instance as
        /// callers using the generic interface.
        /// </summary>
        DorneBex.Mvvm.ViewModel.IViewModel DorneBex.Mvvm.IView.ViewModel
            => ViewModel;

        /// <summary>
        /// Passing null detaches the current model and clears DataContext without hooking anything.
        /// Rebinding the same instance is harmless: its handlers are removed first and then added
        /// once, so each event still reaches this view a single time.
        /// </summary>
        public void BindViewModel(InfoPropertyGroupViewModel viewModel)
        {
            // Unhook current
            if (ViewModel is not null)
            {
                // The current model is read through the ViewModel getter, so a model that came
                // only from DataContext also loses these handlers before the new one is assigned.
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // Bind new
            if (Dispatcher.CheckAccess())
            {
                // The field is set together with DataContext so the ViewModel getter can answer
                // from the field without reading the dependency property or going through the
                // dispatcher.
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
                // DataContext may only be set on the thread that owns the control, so an
                // off-thread caller is blocked here until the UI thread has run the same
                // assignment and subscription.
                Dispatcher.Invoke(
                    () =>
                    {
                        _boundViewModel = viewModel;
                        DataContext = viewModel;

                        if (viewModel is not null)
                        {
                            viewModel.Disposed += WhenViewModelDisposed;
                            viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                        }
                    });
            }
        }

        /// <summary>
        /// Reading DataContext also needs the owning thread, so off-thread callers wait on
        /// Dispatcher.Invoke for the result. The as-cast yields null when DataContext is unset or
        /// holds another type, instead of throwing.
        /// </summary>
        private InfoPropertyGroupViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
            {
                return DataContext as InfoPropertyGroupViewModel;
            }
            else
            {
                return Dispatcher.Invoke(() => DataContext as InfoPropertyGroupViewModel);
            }
        }

        void DorneBex.Mvvm.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel)
        {
            // The direct cast throws InvalidCastException for a view model of any other type; a
            // null argument passes through and unbinds the view.
            BindViewModel((InfoPropertyGroupViewModel)viewModel);
        }

        /// <summary>
        /// Only the Disposed subscription is removed here, and the sender check ignores events from
        /// anything that is not an InfoPropertyGroupViewModel.
        /// </summary>
        private void WhenViewModelDisposed(object sender, System.EventArgs e)
        {
            // Acquire sender
            var viewModel = sender as InfoPropertyGroupViewModel;
            if (viewModel is null)
            {
                return;
            }

            // Unhook
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Acquire sender
            var viewModel = sender as InfoPropertyGroupViewModel;
            if (viewModel is null)
            {
                return;
            }
        }

        ////////////////////////////////////////////////////////////////
        // IWinView Properties
        ////////////////////////////////////////////////////////////////

        double IWinView.ActualHeight => base.ActualHeight;

        /// <summary>
        /// This member and the others in this group read or write the inherited FrameworkElement or
        /// UIElement member, so layout set through IWinView changes the control itself.
        /// </summary>
        double IWinView.ActualWidth => base.ActualWidth;

        double IWinView.Height
        {
            get => base.Height;
            set => base.Height = value;
        }

        System.Windows.HorizontalAlignment IWinView.HorizontalAlignment
        {
            get => base.HorizontalAlignment;
            set => base.HorizontalAlignment = value;
        }

        bool IWinView.IsFocused => base.IsFocused;

        bool IWinView.IsVisible => base.IsVisible;

        System.Windows.Thickness IWinView.Margin
        {
            get => base.Margin;
            set => base.Margin = value;
        }

        double IWinView.MaxHeight
        {
            get => base.MaxHeight;
            set => base.MaxHeight = value;
        }

        double IWinView.MaxWidth
        {
            get => base.MaxWidth;
            set => base.MaxWidth = value;
        }

        double IWinView.MinHeight
        {
            get => base.MinHeight;
            set => base.MinHeight = value;
        }

        double IWinView.MinWidth
        {
            get => base.MinWidth;
            set => base.MinWidth = value;
        }

        object IWinView.Tag
        {
            get => base.Tag;
            set => base.Tag = value;
        }

        System.Windows.VerticalAlignment IWinView.VerticalAlignment
        {
            get => base.VerticalAlignment;
            set => base.VerticalAlignment = value;
        }

        System.Windows.Visibility IWinView.Visibility
        {
            get => base.Visibility;
            set => base.Visibility = value;
        }

        double IWinView.Width
        {
            get => base.Width;
            set => base.Width = value;
        }

        ////////////////////////////////////////////////////////////////
        // IWinView Extended Properties
        ////////////////////////////////////////////////////////////////

        bool IWinView.IsLoaded => base.IsLoaded;

        ////////////////////////////////////////////////////////////////
        // IWinView Events
        ////////////////////////////////////////////////////////////////

        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            // Interface subscriptions attach straight to the control's own events, so removing a
            // handler through IWinView detaches that same handler.
            add => base.DataContextChanged += value;
            remove => base.DataContextChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => base.IsVisibleChanged += value;
            remove => base.IsVisibleChanged -= value;
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
        {
            add => base.MouseDown += value;
            remove => base.MouseDown -= value;
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
        {
            add => base.MouseUp += value;
            remove => base.MouseUp -= value;
        }

        event RoutedEventHandler IWinView.Loaded
        {
            add => base.Loaded += value;
            remove => base.Loaded -= value;
        }

        ////////////////////////////////////////////////////////////////
        // Private Members
        ////////////////////////////////////////////////////////////////

        private InfoPropertyGroupViewModel _boundViewModel = null;
    }
}
