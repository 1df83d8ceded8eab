/*
 * Shows a setting's title, description and image through dependency properties its XAML can bind
 * to, with a card width limit that defaults to 500 and a vertical scroll bar set to Auto by
 * default. BindViewModel stores the given model in ViewModel and DataContext together on the
 * dispatcher thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.Views.Setup
{
    /// <summary>
    /// Interaction logic for SettingDescriptionView.xaml
    /// </summary>
    public partial class SettingDescriptionView : UserControl, IView
    {
        public SettingDescriptionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Empty metadata leaves the default at null until a value is set or bound.
        /// </summary>
        public static DependencyProperty DescriptionProperty = DependencyProperty.Register(
            nameof(Description), typeof(string), typeof(SettingDescriptionView), new PropertyMetadata());

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public static DependencyProperty ImageSourceProperty = DependencyProperty.Register(
            nameof(ImageSource), typeof(ImageSource), typeof(SettingDescriptionView), new PropertyMetadata());

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        /// <summary>
        /// The default must be an int literal to match the registered type, since WPF rejects a
        /// default of a different type at registration.
        /// </summary>
        public static readonly DependencyProperty MaxCardWidthProperty = DependencyProperty.Register(
            nameof(MaxCardWidth),
            typeof(int),
            typeof(SettingDescriptionView),
            new PropertyMetadata(500));

        public int MaxCardWidth
        {
            get => (int)GetValue(MaxCardWidthProperty);
            set => SetValue(MaxCardWidthProperty, value);
        }

        /// <summary>
        /// A property representing the title text.
        /// </summary>
        public static DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string),
                                                           typeof(SettingDescriptionView), new PropertyMetadata());

        /// <summary>
        /// The title of the view.
        /// </summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        /// <summary>
        /// Auto by default, so the scroll bar appears only when the content is taller than the
        /// space available.
        /// </summary>
        public static DependencyProperty VerticalScrollBarVisibilityProperty = DependencyProperty.Register(
            nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(SettingDescriptionView),
            new PropertyMetadata(ScrollBarVisibility.Auto));

        /// <summary>
        /// Determines if the content area has a vertical scroll bar. 
        /// </summary>
        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
            set { SetValue(VerticalScrollBarVisibilityProperty, value); }
        }

        public void BindViewModel(IViewModel viewModel)
        {
            // Dispatcher.Invoke is used even on the UI thread, where it runs the delegate
            // directly; a caller on another thread waits until both assignments are done.
            Dispatcher.Invoke(() =>
            {
                ViewModel = viewModel;
                DataContext = viewModel;
            });
        }

        /// <summary>
        /// Holds only what BindViewModel last set; a DataContext changed by other means is not
        /// reflected here.
        /// </summary>
        public IViewModel ViewModel { get; private set; }

    }
}
