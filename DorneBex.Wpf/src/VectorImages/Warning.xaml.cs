/*
 * Lets the Warning markup act as an IWinView. Each interface member is implemented explicitly and
 * forwards to the control's own property or event, so code holding only the interface works on the
 * real element. Releasing the mouse flips IsToggled. BindViewModel hands a view model to the
 * control on its UI thread.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Warning.xaml
    /// </summary>
    public partial class Warning : IWinView
    {
        /// <summary>
        /// Starts false and flips on each mouse-up, so two clicks bring it back to false.
        /// </summary>
        public static DependencyProperty IsToggledProperty = DependencyProperty.Register(
            nameof(IsToggled),
            typeof(bool),
            typeof(Warning),
            new PropertyMetadata(false)
        );

        public bool IsToggled
        {
            get => (bool) GetValue(IsToggledProperty);
            set => SetValue(IsToggledProperty, value);
        }

        #region IWinView

        /// <summary>
        /// These explicit members are reachable only through an IWinView reference; code using the
        /// class directly gets the inherited members.
        /// </summary>
        double IWinView.ActualHeight => ActualHeight;

        double IWinView.ActualWidth => ActualWidth;

        /// <summary>
        /// Handlers added here land on the element's own event, so they can be removed either
        /// through the interface or on the element itself.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add => DataContextChanged += value;
            remove => DataContextChanged -= value;
        }

        double IWinView.Height
        {
            get { return Height; }
            set { Height = value; }
        }

        HorizontalAlignment IWinView.HorizontalAlignment
        {
            get { return HorizontalAlignment; }
            set { HorizontalAlignment = value; }
        }

        bool IWinView.IsFocused => IsFocused;

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => IsVisibleChanged += value;
            remove => IsVisibleChanged -= value;
        }
        
        bool IWinView.IsVisible => IsVisible;
        
        Thickness IWinView.Margin
        {
            get { return Margin; }
            set { Margin = value; }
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

        double IWinView.MaxHeight
        {
            get { return MaxHeight; }
            set { MaxHeight = value; }
        }

        double IWinView.MaxWidth
        {
            get { return MaxWidth; }
            set { MaxWidth = value; }
        }

        double IWinView.MinHeight
        {
            get { return MinHeight; }
            set { MinHeight = value; }
        }

        double IWinView.MinWidth
        {
            get { return MinWidth; }
            set { MinWidth = value; }
        }

        object IWinView.Tag
        {
            get { return Tag; }
            set { Tag = value; }
        }
        
        VerticalAlignment IWinView.VerticalAlignment
        {
            get { return VerticalAlignment; }
            set { VerticalAlignment = value; }
        }
        
        Visibility IWinView.Visibility
        {
            get { return Visibility; }
            set { Visibility = value; }
        }
        
        double IWinView.Width
        {
            get { return Width; }
            set { Width = value; }
        }
        
        bool IWinView.IsLoaded => IsLoaded;

        event RoutedEventHandler IWinView.Loaded
        {
            add => Loaded += value;
            remove => Loaded -= value;
        }
        #endregion
        
        public Warning()
        {
            InitializeComponent();
            
            MouseUp += OnMouseUp;
            
            // Do not fully understand the reasoning but these needed to be set in code possibly a wpf bug or limitation
            SetCurrentValue(ForegroundProperty, Brushes.Yellow);
            // Like the call above, SetCurrentValue changes the effective value but keeps its value
            // source. An existing binding on these properties therefore stays in place, where
            // SetValue would clear it.
            SetCurrentValue(BorderBrushProperty, Brushes.Black);
        }
        
        /// <summary>
        /// The method does not check which button was released, so any mouse button toggles.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsToggled = !IsToggled;
        }
        
        /// <summary>
        /// Dispatcher.Invoke runs the assignments synchronously on the control's thread. A caller
        /// on another thread can therefore bind and find both values set when the call returns.
        /// </summary>
        public void BindViewModel(IViewModel viewModel)
        {
            Dispatcher.Invoke(() =>
            {
                // ViewModel is assigned before DataContext, so DataContextChanged handlers that
                // read ViewModel already see the new one.
                ViewModel = viewModel;
                DataContext = viewModel;
            });
        }

        /// <summary>
        /// Only BindViewModel sets this property; it is null until then.
        /// </summary>
        public IViewModel ViewModel { get; private set; }
    }
}
