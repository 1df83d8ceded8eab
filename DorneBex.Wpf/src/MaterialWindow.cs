/*
 * Defines a chrome window whose template draws its own title bar, with dependency properties for
 * the bar's brushes, content, template and height, and for which caption buttons and title text
 * appear. Once the template is applied, the window looks up the minimize, maximize and close parts
 * and subscribes to their size changes. Each change recomputes the read-only ControlButtonMargin
 * as a right margin equal to the buttons' combined width.
 */
using System.Windows;
using System.Windows.Media;

namespace DorneBex.Wpf {
	/// <summary>
	/// These part names must match the names used in the control template; a part the template
	/// lacks is skipped.
	/// </summary>
	[TemplatePart(Name = "PART_MinimizeButton")]
	[TemplatePart(Name = "PART_MaximizeButton")]
	[TemplatePart(Name = "PART_CloseButton")]
	public class MaterialWindow : ControlzEx.WindowChromeWindow
	{
		static MaterialWindow()
		{
			// Points the default style key at this type, so WPF looks up a style keyed to
			// MaterialWindow instead of applying the base window's style.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(MaterialWindow), new FrameworkPropertyMetadata(typeof(MaterialWindow)));
		}

		# region Title Bar

		public static readonly DependencyProperty TitleBarForegroundProperty = DependencyProperty.Register(
			"TitleBarForeground", typeof(Brush), typeof(MaterialWindow), new PropertyMetadata(default(Brush?)));

		public static readonly DependencyProperty TitleBarBackgroundProperty = DependencyProperty.Register(
			"TitleBarBackground", typeof(Brush), typeof(MaterialWindow), new PropertyMetadata(default(Brush?)));

		public static readonly DependencyProperty TitleBarContentProperty = DependencyProperty.Register(
			"TitleBarContent", typeof(object), typeof(MaterialWindow), new PropertyMetadata(default(object)));

		public static readonly DependencyProperty TitleBarContentTemplateProperty = DependencyProperty.Register(
			"TitleBarContentTemplate", typeof(DataTemplate), typeof(MaterialWindow), new PropertyMetadata(default(DataTemplate?)));

		/// <summary>
		/// The three caption-button flags and ShowTitleText all default to true, so everything
		/// shows unless turned off.
		/// </summary>
		public static readonly DependencyProperty ShowCloseProperty = DependencyProperty.Register(
			"ShowClose", typeof(bool), typeof(MaterialWindow), new PropertyMetadata(true));

		public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
			"ShowMaximize", typeof(bool), typeof(MaterialWindow), new PropertyMetadata(true));

		public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
			"ShowMinimize", typeof(bool), typeof(MaterialWindow), new PropertyMetadata(true));

		/// <summary>
		/// The default height is 40 device-independent units.
		/// </summary>
		public static readonly DependencyProperty TitleBarHeightProperty =
			DependencyProperty.Register("TitleBarHeight", typeof(double), typeof(MaterialWindow), new PropertyMetadata(40.0));

		public double TitleBarHeight {
			get => (double)GetValue(TitleBarHeightProperty);
			set => SetValue(TitleBarHeightProperty, value);
		}

		public static readonly DependencyProperty ShowTitleTextProperty = DependencyProperty.Register(
			"ShowTitleText", typeof(bool), typeof(MaterialWindow), new PropertyMetadata(true));

		/// <summary>
		/// Registered read-only with a private key, so only this class can set the margin; other
		/// code and bindings can only read it.
		/// </summary>
		private static readonly DependencyPropertyKey ControlButtonMarginPropertyKey = DependencyProperty.RegisterReadOnly("ControlButtonMargin", typeof(Thickness), typeof(MaterialWindow),
			new PropertyMetadata(default(Thickness)));

		public static readonly DependencyProperty ControlButtonMarginProperty = ControlButtonMarginPropertyKey.DependencyProperty;

		public Thickness ControlButtonMargin {
			get => (Thickness)GetValue(ControlButtonMarginProperty);
			private set => SetValue(ControlButtonMarginPropertyKey, value);
		}

		public Brush? TitleBarForeground {
			get => (Brush?) GetValue(TitleBarForegroundProperty);
			set => SetValue(TitleBarForegroundProperty, value);
		}

		public Brush? TitleBarBackground {
			get => (Brush?) GetValue(TitleBarBackgroundProperty);
			set => SetValue(TitleBarBackgroundProperty, value);
		}

		public object? TitleBarContent {
			get => GetValue(TitleBarContentProperty);
			set => SetValue(TitleBarContentProperty, value);
		}

		public DataTemplate? TitleBarContentTemplate {
			get => (DataTemplate?)GetValue(TitleBarContentTemplateProperty);
			set => SetValue(TitleBarContentTemplateProperty, value);
		}

		public bool ShowClose {
			get => (bool) GetValue(ShowCloseProperty);
			set => SetValue(ShowCloseProperty, value);
		}

		public bool ShowMaximize {
			get => (bool) GetValue(ShowMaximizeProperty);
			set => SetValue(ShowMaximizeProperty, value);
		}

		public bool ShowMinimize {
			get => (bool) GetValue(ShowMinimizeProperty);
			set => SetValue(ShowMinimizeProperty, value);
		}

		public bool ShowTitleText {
			get => (bool) GetValue(ShowTitleTextProperty);
			set => SetValue(ShowTitleTextProperty, value);
		}

		/// <summary>
		/// Each stays null when the template lacks the matching part.
		/// </summary>
		private FrameworkElement? _minimizeButton, _maximizeButton, _closeButton;

		/// <summary>
		/// Runs each time a template is applied; a part that is not a FrameworkElement is treated
		/// as missing.
		/// </summary>
		public override void OnApplyTemplate() {
			base.OnApplyTemplate();

			_minimizeButton = GetTemplateChild("PART_MinimizeButton") as FrameworkElement;
			_maximizeButton = GetTemplateChild("PART_MaximizeButton") as FrameworkElement;
			_closeButton = GetTemplateChild("PART_CloseButton") as FrameworkElement;

			if (_minimizeButton != null)
				_minimizeButton.SizeChanged += WhenControlButtonSizeChanged;
			if (_maximizeButton != null)
				_maximizeButton.SizeChanged += WhenControlButtonSizeChanged;
			if (_closeButton != null)
				_closeButton.SizeChanged += WhenControlButtonSizeChanged;
		}

		/// <summary>
		/// Sums the current widths of all found buttons, whichever one changed, so the margin
		/// covers them together. Example: three buttons 46 wide give 138, so the margin becomes (0,
		/// 0, 138, 0); a missing or collapsed button adds 0.
		/// </summary>
		private void WhenControlButtonSizeChanged(object sender, SizeChangedEventArgs e) {
			var width = 0.0;

			width += _minimizeButton?.ActualWidth ?? 0;
			width += _maximizeButton?.ActualWidth ?? 0;
			width += _closeButton?.ActualWidth ?? 0;

			ControlButtonMargin = new Thickness(0, 0, width, 0);
		}

		#endregion
	}
}
