using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneBex.Wpf.Controls
{
    /// <summary>
    /// An overlay and window provider control. A child of a panel should contain an instance
    ///     of this control. This will cause the control to draw an overlay on top of its panel.
    /// </summary>
    [TemplatePart(Name = "CloseButton", Type = typeof(Button))]
    public class Toolbox : ContentControl
    {
        #region Public Fields

        /// <summary>
        /// Determines if the Toolbox can be closed via the UI.
        /// </summary>
        public static readonly DependencyProperty AllowCancelProperty =
            DependencyProperty.Register(
                "AllowCancel",
                typeof(bool),
                typeof(Toolbox),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// An ICommand that handles going back
        /// </summary>
        public static readonly DependencyProperty BackCommandProperty =
            DependencyProperty.Register(
                "BackCommand",
                typeof(ICommand),
                typeof(Toolbox),
                new PropertyMetadata(null));

        /// <summary>
        /// A panel that holds the buttons in view.
        /// </summary>
        public static readonly DependencyProperty ButtonsPanelProperty =
            DependencyProperty.Register(
                "ButtonsPanel",
                typeof(Panel),
                typeof(Toolbox),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The Visibility Property.
        /// </summary>
        public static readonly DependencyProperty ButtonsPanelVisibilityProperty =
            DependencyProperty.Register(
                "ButtonsPanelVisibility",
                typeof(Visibility),
                typeof(Toolbox),
                new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// An ICommand that handles the window close event.
        /// It captures both the Cancel "X" button on title bar, as well as the "Cancel" button on the window view.
        /// </summary>
        public static readonly DependencyProperty CloseCommandProperty =
            DependencyProperty.Register(
                "CloseCommand",
                typeof(ICommand),
                typeof(Toolbox),
                new PropertyMetadata(null));

        /// <summary>
        /// A text that is displayed as the header.
        /// </summary>
        public static readonly DependencyProperty HeaderTextProperty =
            DependencyProperty.Register(
                "HeaderText",
                typeof(string),
                typeof(Toolbox),
                new FrameworkPropertyMetadata("Header Text", FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Next Icon ICommand.
        /// </summary>
        public static readonly DependencyProperty NextCommandProperty =
            DependencyProperty.Register(
                "NextCommand",
                typeof(ICommand),
                typeof(Toolbox),
                new PropertyMetadata(null));

        /// <summary>
        /// An ICommand that handles the OK
        /// button
        /// </summary>
        public static readonly DependencyProperty OkCommandProperty =
            DependencyProperty.Register(
                "OkCommand",
                typeof(ICommand),
                typeof(Toolbox),
                new PropertyMetadata(null));

        /// <summary>
        /// The window panel's horizontal alignment.
        /// </summary>
        public static readonly DependencyProperty ToolboxHorizontalAlignmentProperty =
            DependencyProperty.Register(
                "ToolboxHorizontalAlignment",
                typeof(HorizontalAlignment),
                typeof(Toolbox),
                new FrameworkPropertyMetadata(HorizontalAlignment.Center, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The window panel's maximum height.
        /// </summary>
        public static readonly DependencyProperty ToolboxMaxHeightProperty =
            DependencyProperty.Register(
                "ToolboxMaxHeight",
                typeof(double),
                typeof(Toolbox),
                new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The window panel's maximum width.
        /// </summary>
        public static readonly DependencyProperty ToolboxMaxWidthProperty =
            DependencyProperty.Register(
                "ToolboxMaxWidth",
                typeof(double),
                typeof(Toolbox),
                new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The window panel's minimum height.
        /// </summary>
        public static readonly DependencyProperty ToolboxMinHeightProperty =
            DependencyProperty.Register(
                "ToolboxMinHeight",
                typeof(double),
                typeof(Toolbox),
                new FrameworkPropertyMetadata(400.0d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The window panel's minimum width.
        /// </summary>
        public static readonly DependencyProperty ToolboxMinWidthProperty =
            DependencyProperty.Register(
                "ToolboxMinWidth",
                typeof(double),
                typeof(Toolbox),
                new FrameworkPropertyMetadata(300.0d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The window panel's vertical alignment.
        /// </summary>
        public static readonly DependencyProperty ToolboxVerticalAlignmentProperty =
            DependencyProperty.Register(
                "ToolboxVerticalAlignment",
                typeof(VerticalAlignment),
                typeof(Toolbox),
                new FrameworkPropertyMetadata(VerticalAlignment.Center, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The Visibility Property.
        /// </summary>
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register(
                "Visibility",
                typeof(Visibility),
                typeof(Toolbox));

        #endregion Public Fields

        #region Public Constructors

        /// <summary>
        /// Static constructor. Override IUserControl default DefaultStyleKeyProperty.
        /// </summary>
        static Toolbox()
        {
            // Makes the control look up a style keyed by its own type. The template found there
            // must name a Button "CloseButton", or the close behaviour is never wired.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Toolbox), new FrameworkPropertyMetadata(typeof(Toolbox)));
        }

        /// <summary>
        /// Default constructor. Sets the default padding.
        /// </summary>
        public Toolbox()
        {
            // Padding is set as a local value, so it takes precedence over any Padding setter in
            // the default style.
            Padding = new Thickness(10);
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets or sets whether the Toolbox can be closed via the UI.
        /// </summary>
        public bool AllowCancel
        {
            get { return (bool)GetValue(AllowCancelProperty); }
            set { SetValue(AllowCancelProperty, value); }
        }

        /// <summary>
        /// Backward (Go to Previous) command.
        /// </summary>
        public ICommand BackCommand
        {
            get { return (ICommand)GetValue(BackCommandProperty); }
            set { SetValue(BackCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Buttons Panel.
        /// This exposed panel can be used to place custom buttons.
        /// To populate it, use XAML as follows:
        /// <code><![CDATA[
        /// <cui:Toolbox x:Name="window">
        ///   <cui:Toolbox.ButtonsPanel>
        ///     <StackPanel>
        ///       <Button>One</Button>
        ///       <Button>Two</Button>
        ///       <Button>Three</Button>
        ///     </StackPanel>
        ///   </cui:Toolbox.ButtonsPanel>
        /// </cui:Toolbox>]]></code>
        /// </summary>
        public Panel ButtonsPanel
        {
            get { return (Panel)GetValue(ButtonsPanelProperty); }
            set { SetValue(ButtonsPanelProperty, value); }
        }

        /// <summary>
        /// Gets and Sets the guide button panel's visibility.
        /// </summary>
        public Visibility ButtonsPanelVisibility
        {
            get { return (Visibility)GetValue(ButtonsPanelVisibilityProperty); }
            set { SetValue(ButtonsPanelVisibilityProperty, value); }
        }

        /// <summary>
        /// Window close command.
        /// </summary>
        public ICommand CloseCommand
        {
            get { return (ICommand)GetValue(CloseCommandProperty); }
            set { SetValue(CloseCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the text displayed as the header.
        /// </summary>
        public string HeaderText
        {
            get { return (string)GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        /// <summary>
        /// Next command invoked by next button.
        /// </summary>
        public ICommand NextCommand
        {
            get { return (ICommand)GetValue(NextCommandProperty); }
            set { SetValue(NextCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the window panel's OK command action.
        /// </summary>
        public ICommand OkCommand
        {
            get { return (ICommand)GetValue(OkCommandProperty); }
            set { SetValue(OkCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the window panel's horizontal alignment.
        /// </summary>
        public HorizontalAlignment ToolboxHorizontalAlignment
        {
            get { return (HorizontalAlignment)GetValue(ToolboxHorizontalAlignmentProperty); }
            set { SetValue(ToolboxHorizontalAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the window panel's maximum height.
        /// </summary>
        public double ToolboxMaxHeight
        {
            get { return (double)GetValue(ToolboxMaxHeightProperty); }
            set { SetValue(ToolboxMaxHeightProperty, value); }
        }

        /// <summary>
        /// Gets or sets the window panel's maximum width.
        /// </summary>
        public double ToolboxMaxWidth
        {
            get { return (double)GetValue(ToolboxMaxWidthProperty); }
            set { SetValue(ToolboxMaxWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the window panel's minimum height.
        /// </summary>
        public double ToolboxMinHeight
        {
            get { return (double)GetValue(ToolboxMinHeightProperty); }
            set { SetValue(ToolboxMinHeightProperty, value); }
        }

        /// <summary>
        /// Gets or sets the window panel's minimum width.
        /// </summary>
        public double ToolboxMinWidth
        {
            get { return (double)GetValue(ToolboxMinWidthProperty); }
            set { SetValue(ToolboxMinWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the window panel's vertical alignment.
        /// </summary>
        public VerticalAlignment ToolboxVerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(ToolboxVerticalAlignmentProperty); }
            set { SetValue(ToolboxVerticalAlignmentProperty, value); }
        }

        #endregion Public Properties

        #region Public Events

        /// <summary>
        /// Raised when the user clicks the "X" or cancel button, after the <see cref="ToolboxCancelled"/> event has been raised,
        /// unless ToolboxCancelledEventArgs.StopClose was set to true.
        /// </summary>
        /// <remarks>
        /// The <see cref="Close"/> event is raised after the <see cref="ToolboxCancelled"/> event in order to give subscribers a chance to override
        /// the Close default behavior. Subscribers should set ToolboxCancelledEventArgs.StopClose
        /// to true in the <see cref="ToolboxCancelled"/> event handler in order to prevent the Close event from firing.
        /// </remarks>
        public event EventHandler Close;

        #endregion Public Events

        #region Public Methods

        /// <summary>
        /// Called when the control is styled.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The as cast gives null when the template has no part with this name or the part is
            // not a Button. In that case clicking does nothing. OnApplyTemplate runs again
            // whenever a new template is applied, and the handler is attached to whichever button
            // that template supplies.
            var closeButton = GetTemplateChild("CloseButton") as System.Windows.Controls.Button;

            if (closeButton != null)
            {
                closeButton.Click += CloseButtonClick;
            }
        }

        #endregion Public Methods

        #region Public Events

        /// <summary>
        /// Raised when the user clicks the "X" or cancel button.
        /// </summary>
        public event EventHandler<ToolboxCancelledEventArgs> ToolboxCancelled;

        #endregion Public Events

        #region Private Methods

        /// <summary>
        /// When CloseCommand is set, the command alone decides what happens. ToolboxCancelled,
        /// Close and the default collapse are not reached on that path. Without a command,
        /// ToolboxCancelled subscribers can veto the close through StopClose.
        /// </summary>
        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            var cancelledEventArgs = new ToolboxCancelledEventArgs();

            if (CloseCommand != null)
            {
                // The same event args go to CanExecute and Execute, so the command can set
                // StopClose in either call. If CanExecute returns false, Execute is skipped
                // entirely.
                if (CloseCommand.CanExecute(cancelledEventArgs))
                {
                    if (cancelledEventArgs.StopClose)
                        return;
                }
                else return;

                CloseCommand.Execute(cancelledEventArgs);

                // Return if StopClose was set during Execute. Both outcomes currently end the
                // handler, so this check changes nothing unless code is added after it.
                if (cancelledEventArgs.StopClose)
                    return;
            }
            else
            {
                // Subscribers run in order and share one args object, so any one of them setting
                // StopClose prevents the close.
                if (ToolboxCancelled != null)
                {
                    ToolboxCancelled(this, cancelledEventArgs);
                }

                if (!cancelledEventArgs.StopClose)
                {
                    CloseToolbox();
                }
            }
        }

        private void CloseToolbox()
        {
            // A Close subscriber takes over closing completely, and the control stays visible
            // unless that subscriber hides it.
            if (Close != null)
            {
                Close(this, EventArgs.Empty);
            }
            else if (ToolboxCancelled == null && CloseCommand == null)
            {
                // Collapsing is the fallback only when nobody handles closing: no Close
                // subscriber, no ToolboxCancelled subscriber and no CloseCommand. If someone
                // subscribes to ToolboxCancelled without setting StopClose, the control is left
                // visible.
                this.Visibility = Visibility.Collapsed;
            }
        }

        #endregion Private Methods
    }

    /// <summary>
    /// The event data for toolbox cancel.
    /// </summary>
    public class ToolboxCancelledEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets a value that stop the toolbox from closing when set to true.
        /// </summary>
        public bool StopClose { get; set; }

        #endregion Public Properties
    }
}
