/*
 * Shows a movable message dialog whose caption, message, up to three buttons with their commands,
 * severity, title bar brushes, checkbox, subtitle and spinner are dependency properties that the
 * XAML template can bind to. When the template is applied, the control looks up the named message
 * border and title bar and hooks title bar input. A left mouse press on the title bar lets the
 * mouse drag the border by shifting its margin. Touch or drag-enter instead turns on manipulation,
 * so the manipulation overrides move the border with short margin animations. Both paths return
 * the border to a zero margin when the gesture ends, and the IWinView members forward to the
 * inherited element members.
 */
namespace DorneBex.Wpf.Views;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

/// <summary>
/// Interaction logic for MessageLightbox.xaml
/// </summary>
public partial class MessageLightbox : UserControl, IWinView
{
    // Mouse Dragging
    private bool _clickDown;
    /// <summary>
    /// The margin built up during a drag. A value equal to default means it is not seeded yet, so
    /// the next move copies the border's current margin first. Both reset paths set it back to
    /// zero, so each new drag reseeds it.
    /// </summary>
    private Thickness _lastMargin;
    /// <summary>
    /// Comes from the "Part_MessageBox" template part and is null when the template lacks it. Mouse
    /// dragging dereferences it without a check, which holds only because the title bar handlers
    /// are attached only when this border was found.
    /// </summary>
    private Border _messageBorder;
    /// <summary>
    /// The last pointer position relative to this control, not the border. It is overwritten on
    /// every move, so each move applies only the step since the previous one.
    /// </summary>
    private Point _startPosition;
    private Border _titleBar;
    /// <summary>
    /// Set when a manipulation starts unhandled; it gates the delta handler and the snap-back in
    /// OnManipulationCompleted.
    /// </summary>
    private bool _touchDown;

    #region DependencyProperties

    public static DependencyProperty Button1TextProperty = DependencyProperty.Register("Button1Text", typeof(string), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty Button2TextProperty = DependencyProperty.Register("Button2Text", typeof(string), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty Button3TextProperty = DependencyProperty.Register("Button3Text", typeof(string), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty CloseCommandProperty = DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty Button1CommandProperty = DependencyProperty.Register("Button1Command", typeof(ICommand), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty Button2CommandProperty = DependencyProperty.Register("Button2Command", typeof(ICommand), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty Button3CommandProperty = DependencyProperty.Register("Button3Command", typeof(ICommand), typeof(MessageLightbox), new PropertyMetadata(null));
    /// <summary>
    /// With no value supplied, the message is treated as Warning severity.
    /// </summary>
    public static DependencyProperty SeverityProperty = DependencyProperty.Register("Severity", typeof(NotificationSeverity), typeof(MessageLightbox), new PropertyMetadata(NotificationSeverity.Warning));
    public static DependencyProperty TitleBarBorderBrushProperty = DependencyProperty.Register("TitleBarBorderBrush", typeof(Brush), typeof(MessageLightbox), new PropertyMetadata(null));
    public static DependencyProperty TitleBarBackgroundProperty = DependencyProperty.Register("TitleBarBackground", typeof(Brush), typeof(MessageLightbox), new PropertyMetadata(null));
    public static readonly DependencyProperty CheckBoxMessageProperty = DependencyProperty.Register("CheckBoxMessage", typeof(string), typeof(MessageLightbox), new PropertyMetadata(null));
    /// <summary>
    /// The Journal option asks WPF navigation to keep this checked state in the journal.
    /// </summary>
    public static readonly DependencyProperty CheckBoxIsCheckedProperty = DependencyProperty.Register("CheckBoxIsChecked", typeof(bool), typeof(MessageLightbox), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Journal));
    public static readonly DependencyProperty SubTitleProperty = DependencyProperty.Register("SubTitle", typeof(string), typeof(MessageLightbox), new PropertyMetadata(null));
    /// <summary>
    /// Defaults to Visible, so the subtitle area shows unless a caller hides it.
    /// </summary>
    public static readonly DependencyProperty SubTitleVisibilityProperty = DependencyProperty.Register("SubTitleVisibility", typeof(Visibility), typeof(MessageLightbox), new PropertyMetadata(Visibility.Visible));
    public static readonly DependencyProperty ShowSpinnerProperty = DependencyProperty.Register("ShowSpinner", typeof(bool), typeof(MessageLightbox), new PropertyMetadata(false));

    #endregion

    #region Accessors

    public string Button1Text { get => (string)this.GetValue(Button1TextProperty); set => this.SetValue(Button1TextProperty, value); }

    public string Button2Text { get => (string)this.GetValue(Button2TextProperty); set => this.SetValue(Button2TextProperty, value); }

    public string Button3Text { get => (string)this.GetValue(Button3TextProperty); set => this.SetValue(Button3TextProperty, value); }

    public string Caption { get => (string)this.GetValue(CaptionProperty); set => this.SetValue(CaptionProperty, value); }

    public string Message { get => (string)this.GetValue(MessageProperty); set => this.SetValue(MessageProperty, value); }

    public ICommand CloseCommand { get => (ICommand)this.GetValue(CloseCommandProperty); set => this.SetValue(CloseCommandProperty, value); }

    public ICommand Button1Command { get => (ICommand)this.GetValue(Button1CommandProperty); set => this.SetValue(Button1CommandProperty, value); }

    public ICommand Button2Command { get => (ICommand)this.GetValue(Button2CommandProperty); set => this.SetValue(Button2CommandProperty, value); }

    public ICommand Button3Command { get => (ICommand)this.GetValue(Button3CommandProperty); set => this.SetValue(Button3CommandProperty, value); }

    public NotificationSeverity Severity
    { get => (NotificationSeverity)this.GetValue(SeverityProperty); set => this.SetValue(SeverityProperty, value); }

    public Brush TitleBarBorderBrush
    { get => (Brush)this.GetValue(TitleBarBorderBrushProperty); set => this.SetValue(TitleBarBorderBrushProperty, value); }

    public Brush TitleBarBackground
    { get => (Brush)this.GetValue(TitleBarBackgroundProperty); set => this.SetValue(TitleBarBackgroundProperty, value); }

    public string CheckBoxMessage
    { get => (string)this.GetValue(CheckBoxMessageProperty); set => this.SetValue(CheckBoxMessageProperty, value); }

    public bool CheckBoxIsChecked
    { get => (bool)this.GetValue(CheckBoxIsCheckedProperty); set => this.SetValue(CheckBoxIsCheckedProperty, value); }

    public string SubTitle
    { get => (string)this.GetValue(SubTitleProperty); set => this.SetValue(SubTitleProperty, value); }

    public Visibility SubTitleVisibility
    { get => (Visibility)this.GetValue(SubTitleVisibilityProperty); set => this.SetValue(SubTitleVisibilityProperty, value); }

    public bool ShowSpinner 
    { get => (bool)this.GetValue(ShowSpinnerProperty); set => this.SetValue(ShowSpinnerProperty, value); }

    #endregion

    /// <summary>
    /// Loads the XAML content; the named template parts are picked up later in OnApplyTemplate.
    /// </summary>
    public MessageLightbox() => this.InitializeComponent();

    /// <summary>
    /// Dispatcher.Invoke runs the assignment synchronously on the control's UI thread, so it can be
    /// called from any thread. ViewModel and DataContext are set together, so XAML bindings and
    /// code see the same object.
    /// </summary>
    public void BindViewModel(IViewModel viewModel) =>
        this.Dispatcher.Invoke(
            new Action(
                () =>
                {
                    this.ViewModel = viewModel;
                    this.DataContext = viewModel;
                }));

    public IViewModel ViewModel { get; private set; }

    #region Overrides

    /// <summary>
    /// Input handlers are wired only when both named parts exist. The title bar lookup uses a
    /// direct cast, so a "Part_Titlebar" that is not a Border throws, while a missing one just
    /// leaves dragging unwired.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (this.Template != null)
        {
            DependencyObject namedPart = this.GetTemplateChild("Part_MessageBox");
            this._messageBorder = namedPart as Border;

            if (this._messageBorder != null)
            {
                this._titleBar = (Border)this.GetTemplateChild("Part_Titlebar");

                if (this._titleBar != null)
                {
                    this._titleBar.PreviewMouseDown += this.OnTitleBarMouseDown;
                    this._titleBar.PreviewDragEnter += this.OnTitleBarDragEnter;
                    this._titleBar.TouchEnter += this.OnTitleBarTouchEnter;
                }
            }
        }
    }

    #region Title Bar Events

    private void OnTitleBarTouchEnter(object sender, TouchEventArgs e) => this.StartManipulation(e);

    private void OnTitleBarDragEnter(object sender, DragEventArgs e) => this.StartManipulation(e);

    /// <summary>
    /// A left button press starts mouse tracking. A press where the left button is not down turns
    /// on manipulation instead.
    /// </summary>
    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // track the mouse
            this._clickDown = true;
            // Storing the position relative to this control keeps the reference frame fixed while
            // the border itself moves.
            this._startPosition = e.GetPosition(this);
        }
        else
        {
            this.StartManipulation(e);
        }
    }

    /// <summary>
    /// Only acts while a left-button drag from the title bar is active. Example: a start of
    /// (100,50) and a move to (110,45) give a diff of (-10,5), so Left grows by 10 and Top shrinks
    /// by 5 and the border follows the pointer. Right and Bottom are copied from the current
    /// margin, so only the top-left offset changes.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (this._clickDown)
        {
            Point position = e.GetPosition(this);
            Vector diff = this._startPosition - position;

            this._startPosition = position;

            // setup the initial value
            if (this._lastMargin == default)
            {
                this._lastMargin = this._messageBorder.Margin;
            }

            this._lastMargin = new Thickness(
                this._lastMargin.Left - diff.X,
                this._lastMargin.Top - diff.Y,
                this._messageBorder.Margin.Right,
                this._messageBorder.Margin.Bottom);

            // SetCurrentValue changes the effective margin without replacing a binding or style
            // value on the property.
            this._messageBorder.SetCurrentValue(FrameworkElement.MarginProperty, this._lastMargin);
            e.Handled = true;
        }

        base.OnMouseMove(e);
    }

    /// <summary>
    /// Leaving the control ends any mouse drag and snaps the border back. The event is marked
    /// handled only when a drag was in progress.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (this._clickDown)
        {
            e.Handled = true;
        }

        this.ResetState();

        base.OnMouseLeave(e);
    }

    /// <summary>
    /// The tunneling preview event is seen before child elements can handle the release, so a drag
    /// always ends on button up.
    /// </summary>
    protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
    {
        if (this._clickDown)
        {
            e.Handled = true;
        }

        this.ResetState();

        base.OnPreviewMouseUp(e);
    }

    /// <summary>
    /// The margin is reset only when a mouse drag was active, so a plain click or a touch gesture
    /// leaves the border where it is. The flag is cleared in every case.
    /// </summary>
    private void ResetState()
    {
        if (this._clickDown)
        {
            // reset back to default position
            this._lastMargin = new Thickness(0);
            this._messageBorder.SetCurrentValue(FrameworkElement.MarginProperty, this._lastMargin);
        }

        this._clickDown = false;
    }

    /// <summary>
    /// Enabling manipulation on this control lets later touch contacts raise the
    /// ManipulationStarted, Delta and Completed overrides below. Marking the triggering event
    /// handled stops it from routing further.
    /// </summary>
    private void StartManipulation(RoutedEventArgs e)
    {
        this.IsManipulationEnabled = true;
        e.Handled = true;
    }

    #endregion

    #region Touch Input

    /// <summary>
    /// If the base class or another handler already claimed the gesture, it is left alone.
    /// Otherwise this control claims it and starts tracking.
    /// </summary>
    protected override void OnManipulationStarted(ManipulationStartedEventArgs e)
    {
        base.OnManipulationStarted(e);

        if (e.Handled)
        {
            return;
        }

        this._touchDown = true;
        e.Handled = true;
    }

    /// <summary>
    /// The delta translation is the change since the previous delta and is added straight to Left
    /// and Top. Example: a margin of (10,10,r,b) with dx 4 and dy -2 becomes (14,8,r,b).
    /// </summary>
    protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
    {
        base.OnManipulationDelta(e);

        if (e.Handled)
        {
            return;
        }

        double dx = e.DeltaManipulation.Translation.X;
        double dy = e.DeltaManipulation.Translation.Y;

        // apply drag to the UI position along the X and Y
        if (this._touchDown && this._messageBorder != null)
        {
            e.Handled = true;

            // setup the initial value
            if (this._lastMargin == default)
            {
                this._lastMargin = this._messageBorder.Margin;
            }

            // update position
            this._lastMargin = new Thickness(
                this._lastMargin.Left + dx,
                this._lastMargin.Top + dy,
                this._messageBorder.Margin.Right,
                this._messageBorder.Margin.Bottom);

            // animate update
            ThicknessAnimation updatePosition = new(this._lastMargin, new Duration(TimeSpan.FromMilliseconds(3)));
            // The 3 ms animation applies the new margin almost at once. Because it is an
            // animation, its value holds over any local margin until another animation replaces
            // it.
            this._messageBorder.BeginAnimation(FrameworkElement.MarginProperty, updatePosition);
        }
    }

    /// <summary>
    /// Animates the border back to a zero margin over 100 ms and clears the touch flag.
    /// Manipulation is switched off even when no touch drag was active, so the next gesture must
    /// enable it again through StartManipulation.
    /// </summary>
    protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
    {
        base.OnManipulationCompleted(e);

        // reset back to default position
        if (this._messageBorder != null && this._touchDown)
        {
            this._lastMargin = new Thickness(0);
            ThicknessAnimation updatePosition = new(this._lastMargin, new Duration(TimeSpan.FromMilliseconds(100)));
            this._messageBorder.BeginAnimation(FrameworkElement.MarginProperty, updatePosition);

            this._touchDown = false;
        }

        this.IsManipulationEnabled = false;
    }

    #endregion

    #endregion

    #region Button Events

    /// <summary>
    /// Gives keyboard focus to this control and then to the loaded element. When several elements
    /// share this handler, whichever loads last ends up with focus.
    /// </summary>
    private void OnButtonLoad(object sender, RoutedEventArgs e)
    {
        this.Focus();

        if (sender is FrameworkElement fe)
        {
            fe.Focus();
        }
    }

    /// <summary>
    /// When a button becomes visible it takes focus; a change to hidden is ignored. Events from
    /// non-button senders are ignored.
    /// </summary>
    private void OnButtonVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // check if a button should be default focused
        if (button.IsVisible)
        {
            button.Focus();
        }
    }

    #endregion

    #region Textbox Events

    /// <summary>
    /// A text box takes focus when its text becomes non-empty. Clearing the text does not move
    /// focus.
    /// </summary>
    private void WhenTextChanges(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            if (!string.IsNullOrEmpty(tb.Text))
            {
                tb.Focus();
            }
        }
    }

    #endregion

    #region IWinView

    /// <summary>
    /// The explicit IWinView members forward to the inherited FrameworkElement and UIElement
    /// members, so code that holds the interface reads and sets the same layout values as WPF does.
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
    /// The interface events add and remove handlers on this control's own events, so subscribers
    /// through IWinView receive the normal WPF notifications.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        add => this.DataContextChanged += value;
        remove => this.DataContextChanged -= value;
    }

    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add => this.IsVisibleChanged += value;
        remove => this.IsVisibleChanged -= value;
    }

    event MouseButtonEventHandler IWinView.MouseDown
    {
        add => this.MouseDown += value;
        remove => this.MouseDown -= value;
    }

    event MouseButtonEventHandler IWinView.MouseUp
    {
        add => this.MouseUp += value;
        remove => this.MouseUp -= value;
    }

    event RoutedEventHandler IWinView.Loaded
    {
        add => this.Loaded += value;
        remove => this.Loaded -= value;
    }

    #endregion
}
