using System;
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.Controls
{
	/// <summary>
	/// Represents a dynamic header control that can display content on the left, middle, and right sides.
	/// The control dynamically adjusts the position of the content based on the available space.
	/// </summary>
	public class DynamicHeaderControl : Control
	{
		/// <summary>
		/// Changing any of the three contents triggers a re-layout, because content widths decide
		/// where the middle can sit. Template changes do not trigger one.
		/// </summary>
		public static readonly DependencyProperty LeftContentProperty = DependencyProperty.Register(nameof(LeftContent), typeof(object), typeof(DynamicHeaderControl), new PropertyMetadata(null, OnContentPropertyChanged));
		public static readonly DependencyProperty LeftContentTemplateProperty = DependencyProperty.Register(nameof(LeftContentTemplate), typeof(DataTemplate), typeof(DynamicHeaderControl), new PropertyMetadata(null));
		public static readonly DependencyProperty MiddleContentProperty = DependencyProperty.Register(nameof(MiddleContent), typeof(object), typeof(DynamicHeaderControl), new PropertyMetadata(null, OnContentPropertyChanged));
		public static readonly DependencyProperty MiddleContentTemplateProperty = DependencyProperty.Register(nameof(MiddleContentTemplate), typeof(DataTemplate), typeof(DynamicHeaderControl), new PropertyMetadata(null));
		public static readonly DependencyProperty RightContentProperty = DependencyProperty.Register(nameof(RightContent), typeof(object), typeof(DynamicHeaderControl), new PropertyMetadata(null, OnContentPropertyChanged));
		public static readonly DependencyProperty RightContentTemplateProperty = DependencyProperty.Register(nameof(RightContentTemplate), typeof(DataTemplate), typeof(DynamicHeaderControl), new PropertyMetadata(null));
		/// <summary>
		/// The left part is never given less than this width, even when that pushes the middle off
		/// centre. Negative values are treated as zero.
		/// </summary>
		public static readonly DependencyProperty LeftMinWidthProperty = DependencyProperty.Register(nameof(LeftMinWidth), typeof(double), typeof(DynamicHeaderControl), new PropertyMetadata(0.0d, OnLayoutPropertyChanged));

		private const string PartCanvas = "PART_Canvas";
		private const string PartLeftContentPresenter = "PART_LeftContentPresenter";
		private const string PartMiddleContentPresenter = "PART_MiddleContentPresenter";
		private const string PartRightContentPresenter = "PART_RightContentPresenter";

		private Canvas _canvas;
		private ContentPresenter _leftContentPresenter;
		private ContentPresenter _middleContentPresenter;
		private ContentPresenter _rightContentPresenter;

		/// <summary>
		/// Represents a dynamic header control that can display content on the left, center, and right sides.
		/// </summary>
		public DynamicHeaderControl()
		{
			DefaultStyleKey = typeof(DynamicHeaderControl);
		}

		/// <summary>
		/// Gets or sets the content displayed on the left side of the header.
		/// </summary>
		public object LeftContent
		{
			get => GetValue(LeftContentProperty);
			set => SetValue(LeftContentProperty, value);
		}

		/// <summary>
		/// Gets or sets the template used to display the content on the left side of the <see cref="DynamicHeaderControl"/>.
		/// </summary>
		public DataTemplate LeftContentTemplate
		{
			get => (DataTemplate)GetValue(LeftContentTemplateProperty);
			set => SetValue(LeftContentTemplateProperty, value);
		}

		/// <summary>
		/// Gets or sets the content displayed in the middle of the container.
		/// </summary>
		public object MiddleContent
		{
			get => GetValue(MiddleContentProperty);
			set => SetValue(MiddleContentProperty, value);
		}

		/// <summary>
		/// Gets or sets the template used to display the content in the middle of the <see cref="DynamicHeaderControl"/>.
		/// </summary>
		public DataTemplate MiddleContentTemplate
		{
			get => (DataTemplate)GetValue(MiddleContentTemplateProperty);
			set => SetValue(MiddleContentTemplateProperty, value);
		}

		/// <summary>
		/// Gets or sets the content displayed on the right side of the header.
		/// </summary>
		public object RightContent
		{
			get => GetValue(RightContentProperty);
			set => SetValue(RightContentProperty, value);
		}

		/// <summary>
		/// Gets or sets the template used to display the content on the right side of the <see cref="DynamicHeaderControl"/>.
		/// </summary>
		public DataTemplate RightContentTemplate
		{
			get => (DataTemplate)GetValue(RightContentTemplateProperty);
			set => SetValue(RightContentTemplateProperty, value);
		}

		/// <summary>
		/// Gets or sets the minimum width of the left content.
		/// </summary>
		public double LeftMinWidth
		{
			get => (double)GetValue(LeftMinWidthProperty);
			set => SetValue(LeftMinWidthProperty, value);
		}

		/// <summary>
		/// Called when the template is applied to the control.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// The canvas and the middle presenter are required. The left and right presenters are
			// optional.
			_canvas = GetTemplateChild(PartCanvas) as Canvas;
			_leftContentPresenter = GetTemplateChild(PartLeftContentPresenter) as ContentPresenter;
			_middleContentPresenter = GetTemplateChild(PartMiddleContentPresenter) as ContentPresenter;
			_rightContentPresenter = GetTemplateChild(PartRightContentPresenter) as ContentPresenter;

			if (_canvas == null)
			{
				throw new InvalidOperationException($"Template part '{PartCanvas}' not found.");
			}

			if (_middleContentPresenter == null)
			{
				throw new InvalidOperationException($"Template part '{PartMiddleContentPresenter}' not found.");
			}

			// The canvas and the middle and right presenters can resize without the control itself
			// resizing, for example when new content is measured, so each one triggers a
			// re-layout.
			_canvas.SizeChanged += WhenContentSizeChanges;
			_middleContentPresenter.SizeChanged += WhenContentSizeChanges;
			if (_rightContentPresenter != null)
			{
				_rightContentPresenter.SizeChanged += WhenContentSizeChanges;
			}

			UpdatePositions();
		}

		/// <summary>
		/// Called when the size of the content changes.
		/// Updates the positions of the elements in the control.
		/// </summary>
		/// <param name="sender">The object that triggered the event.</param>
		/// <param name="e">The <see cref="SizeChangedEventArgs"/> containing the event data.</param>
		private void WhenContentSizeChanges(object sender, SizeChangedEventArgs e)
		{
			UpdatePositions();
		}

		/// <summary>
		/// Called when the size of the element is changed.
		/// </summary>
		/// <param name="sizeInfo">Contains information about the changed size.</param>
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			UpdatePositions();
		}

		/// <summary>
		/// Measures the desired size of the control based on the specified constraint.
		/// </summary>
		/// <param name="constraint">The maximum size that the control can occupy.</param>
		/// <returns>The desired size of the control.</returns>
		protected override Size MeasureOverride(Size constraint)
		{
			Size size = base.MeasureOverride(constraint);
			// Re-lays out on every measure pass so the positions follow the latest canvas size.
			UpdatePositions();
			return size;
		}

		/// <summary>
		/// Called when the content property changes.
		/// </summary>
		/// <param name="d">The dependency object on which the property changed.</param>
		/// <param name="e">The event data associated with the property change.</param>
		private static void OnContentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			DynamicHeaderControl control = (DynamicHeaderControl)d;
			control.UpdatePositions();
		}

		/// <summary>
		/// Called when the layout property changes.
		/// </summary>
		/// <param name="d">The dependency object on which the property changed.</param>
		/// <param name="e">The event data associated with the property change.</param>
		private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			DynamicHeaderControl control = (DynamicHeaderControl)d;
			control.UpdatePositions();
		}

		/// <summary>
		/// Updates the positions of the elements in the <see cref="DynamicHeaderControl"/>.
		/// </summary>
		private void UpdatePositions()
		{
			// Callbacks can fire before the template is applied. Until then there is nothing to
			// place.
			if (_canvas == null || _middleContentPresenter == null)
			{
				return;
			}

			// Height is applied before the width check, so the presenters still get sized while
			// the width is zero.
			double availableHeight = Math.Max(0, _canvas.ActualHeight - Padding.Top - Padding.Bottom);
			if (_leftContentPresenter != null)
			{
				_leftContentPresenter.Height = availableHeight;
			}

			_middleContentPresenter.Height = availableHeight;
			if (_rightContentPresenter != null)
			{
				_rightContentPresenter.Height = availableHeight;
			}

			double availableWidth = _canvas.ActualWidth;
			if (double.IsNaN(availableWidth) || availableWidth <= 0)
			{
				return;
			}

			Thickness padding = Padding;

			double rightWidth = GetContentWidth(_rightContentPresenter);
			double middleWidth = GetContentWidth(_middleContentPresenter);
			double leftMinWidth = Math.Max(LeftMinWidth, 0);

			double usableWidth = availableWidth - padding.Left - padding.Right;
			// The middle is centred on the whole canvas width, not the padded width. With a width
			// of 400 and a middle of 100, it sits at 150.
			double middleDesiredLeft = (availableWidth / 2) - middleWidth / 2;
			double rightEdge = availableWidth - padding.Right - rightWidth;
			double middleDesiredRight = (availableWidth / 2) + middleWidth / 2;

			// The centred middle would overlap the right content, so it is pushed left to sit
			// flush against the right content.
			if (middleDesiredRight > rightEdge)
			{
				double newMiddleLeft = rightEdge - middleWidth;
				double leftAvailableWidth = newMiddleLeft - padding.Left;
				// The left width is capped both by the space before the moved middle and by what
				// is left after the middle and right widths.
				double targetLeftWidth = Math.Min(leftAvailableWidth, usableWidth - middleWidth - rightWidth);
				targetLeftWidth = Math.Max(targetLeftWidth, leftMinWidth);
				if (_leftContentPresenter != null)
				{
					_leftContentPresenter.Width = targetLeftWidth;
					Canvas.SetLeft(_leftContentPresenter, padding.Left);
				}

				// When the minimum width wins, the middle follows the left part instead, so left
				// and middle never overlap, though the middle may then overlap the right content.
				if (targetLeftWidth <= leftMinWidth)
				{
					middleDesiredLeft = padding.Left + targetLeftWidth;
				}
				else
				{
					middleDesiredLeft = newMiddleLeft;
				}
			}
			else
			{
				// With room to spare, the left part fills up to the centred middle. If
				// LeftMinWidth is larger, it overlaps the middle while the middle stays centred.
				double targetLeftWidth = middleDesiredLeft - padding.Left;
				targetLeftWidth = Math.Max(targetLeftWidth, leftMinWidth);
				if (_leftContentPresenter != null)
				{
					_leftContentPresenter.Width = targetLeftWidth;
					Canvas.SetLeft(_leftContentPresenter, padding.Left);
				}

				middleDesiredLeft = (availableWidth / 2) - middleWidth / 2;
			}

			Canvas.SetLeft(_middleContentPresenter, middleDesiredLeft);

			if (_rightContentPresenter != null)
			{
				Canvas.SetRight(_rightContentPresenter, padding.Right);
			}
		}

		/// <summary>
		/// Gets the width of the content inside the specified ContentPresenter.
		/// </summary>
		/// <param name="presenter">The ContentPresenter containing the content.</param>
		/// <returns>The width of the content inside the ContentPresenter.</returns>
		private double GetContentWidth(ContentPresenter presenter)
		{
			if (presenter == null || presenter.Content == null)
			{
				return 0;
			}

			// Measures with unlimited space to get the content's natural width, not a width
			// clipped by the current layout.
			presenter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return presenter.DesiredSize.Width;
		}
	}
}
