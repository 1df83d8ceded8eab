/*
 * Turns an AppIcon value into a control and shows it as this view's Content. The control is either
 * a shape view or a glyph in one of several fonts. A change to Icon or ShowBackgroundEllipse
 * rebuilds the hosted control through GetIconControl. GetIconControl picks shape or font and, for
 * fonts, asks GetGlyphInfo for the family and character. A change to IconSize only resizes the
 * control already in _iconControl. IconColor reaches the hosted control only through bindings that
 * each rebuild sets up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf.Views;

public class AppIconView : ContentControl, IView
{
	internal const double DefaultIconSize = 20;

	/// <summary>
	/// Share of IconSize taken off Helvetica glyphs in UpdateIconSize; at size 20 the font becomes
	/// Ceiling(20 - 3.34) = 17.
	/// </summary>
	private const double MaterialMarginRatio = 0.167;
	private static readonly FontFamily HelveticaFontFamily;
	private static readonly FontFamily MaterialFontFamily;
	private static readonly FontFamily EltavexFontFamily;
    private static readonly FontFamily SegoMdlFontFamily;
	private static readonly FontFamily WingDingsFontFamily;
	public static readonly DependencyProperty IconProperty;
	public static readonly DependencyProperty IconColorProperty;
	public static readonly DependencyProperty ShowBackgroundEllipseProperty;
	public static readonly DependencyProperty IconSizeProperty;
	/// <summary>
	/// Control built last by UpdateIcon; it stays null until the first Icon or
	/// ShowBackgroundEllipse change, so IconSize changes before then do nothing.
	/// </summary>
	private FrameworkElement _iconControl;

	static AppIconView()
	{
		HelveticaFontFamily = new FontFamily("Helvetica");
		// Material and Eltavex load from fonts embedded under Resources in the DorneBex.Wpf
		// assembly, while Helvetica, Segoe MDL2 Assets and WingDings are looked up by name among
		// installed fonts.
		MaterialFontFamily = new FontFamily(new Uri("pack://application:,,,/DorneBex.Wpf;component/"), "./Resources/#Material Design Icons");
		EltavexFontFamily = new FontFamily(new Uri("pack://application:,,,/DorneBex.Wpf;component/"), "./Resources/#Eltavex");
		SegoMdlFontFamily = new FontFamily("Segoe MDL2 Assets");
		WingDingsFontFamily = new FontFamily("WingDings");
		// All four properties share one callback, but it has no case for IconColor, so colour
		// changes travel only through the bindings UpdateIcon creates.
		IconProperty = DependencyProperty.Register("Icon", typeof(AppIcon), typeof(AppIconView), new PropertyMetadata(AppIcon.None, OnDependencyPropertyChanged));
		IconColorProperty = DependencyProperty.Register("IconColor", typeof(Brush), typeof(AppIconView), new PropertyMetadata(null, OnDependencyPropertyChanged));
		ShowBackgroundEllipseProperty = DependencyProperty.Register("ShowBackgroundEllipse", typeof(bool), typeof(AppIconView), new PropertyMetadata(false, OnDependencyPropertyChanged));
		IconSizeProperty = DependencyProperty.Register("IconSize", typeof(double), typeof(AppIconView), new PropertyMetadata(DefaultIconSize, OnDependencyPropertyChanged));
		DefaultStyleKeyProperty.OverrideMetadata(typeof(AppIconView), new FrameworkPropertyMetadata(typeof(AppIconView)));
	}

	public AppIcon Icon
	{
		get => (AppIcon)GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	public Brush IconColor
	{
		get => (Brush)GetValue(IconColorProperty);
		set => SetValue(IconColorProperty, value);
	}

	public double IconSize
	{
		get => (double)GetValue(IconSizeProperty);
		set => SetValue(IconSizeProperty, value);
	}

	public bool ShowBackgroundEllipse
	{
		get => (bool)GetValue(ShowBackgroundEllipseProperty);
		set => SetValue(ShowBackgroundEllipseProperty, value);
	}

	public void BindViewModel(IViewModel viewModel)
	{
		// Dispatcher.Invoke runs the delegate on the UI thread and waits for it, so ViewModel and
		// DataContext are both set before the call returns.
		base.Dispatcher.Invoke(delegate
		{
			ViewModel = viewModel;
			base.DataContext = viewModel;

		});
	}

	public IViewModel ViewModel { get; private set; }

	/// <summary>
	/// Finds a font and character for icons that are not shapes: a Material mapping first, then
	/// Eltavex, then ranges of the enum's numeric value.
	/// </summary>
	private static (FontFamily Family, string Glyph) GetGlyphInfo(AppIcon appIcon)
	{
        var matGlyph = appIcon.ToMaterialIconFont();
		if (!string.IsNullOrEmpty(matGlyph))
		{
			return (MaterialFontFamily, matGlyph);
		}

		var jiGlyph = appIcon.ToJunicon();
		if (!string.IsNullOrEmpty(jiGlyph))
		{
			return (EltavexFontFamily, jiGlyph);
		}

		// Fallback order matters: the Material mapping wins over Eltavex, and both win over the
		// numeric ranges below, so an icon with a Material glyph never reaches the Fontello, Segoe
		// or WingDings branches.
		var iconVal = (int)appIcon;
		if(iconVal < 0)
		{
			// Every negative value maps to the same fixed Material glyph.
			return (MaterialFontFamily, "\uDB80\uDEED");
		}

		FontFamily family;
		if (Fontello.Icons.ContainsKey(iconVal))
		{
			// Values listed in the Fontello config are used unchanged as code points in the
			// embedded fontello font.
			family = new FontFamily(new Uri("pack://application:,,,/"), "./Resources/#fontello");
		}
		else if (iconVal is >= 59136 and < 63012)
		{
			family = SegoMdlFontFamily;
		}
		else if (iconVal > 1000000 && iconVal < 1009999)
		{
			iconVal -= 1000000;
			family = WingDingsFontFamily;
		}
		else
		{
            // Values from 1001 to 1998 lose 1000, so 1065 becomes 65. Anything else that falls
            // through to here, including 1000 and 1999, goes to Helvetica unchanged.
            if (iconVal is < 1999 and > 1000)
			{
				iconVal -= 1000;
			}

			family = HelveticaFontFamily;
		}

		// ConvertFromUtf32 throws for values that are not valid code points, such as the surrogate
		// range or anything above 0x10FFFF.
		matGlyph = char.ConvertFromUtf32(iconVal);

        return (Family: family, Glyph: matGlyph);
	}

	private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (!(d is AppIconView appIconView))
		{
			return;
		}

		// Icon and ShowBackgroundEllipse both need a new control, because the ellipse choice
		// decides the control type; IconSize only resizes the existing one.
		switch (e.Property.Name)
		{
		case "Icon":
		case "ShowBackgroundEllipse":
			appIconView.OnIconChanged(e);
			break;
		case "IconSize":
			appIconView.UpdateIconSize();
			break;
		}
	}

	/// <summary>
	/// Builds a new control on each call: shape icons become shape views, circle-backed when
	/// showEllipse is set, and all others become a FontIcon or CircleFontIcon holding the glyph.
	/// Only font icons get a size here; shapes are sized later by UpdateIconSize.
	/// </summary>
	internal static FrameworkElement GetIconControl(AppIcon iconType, double iconSize = DefaultIconSize, bool showEllipse = false)
	{
		if (iconType.IsShapeIcon())
		{
			if (showEllipse)
			{
				return new CircleBackgroundShapeIcon
				{
					Shape = iconType.ToShapeType()
				};
			}

			return new ShapeIconView
			{
				ShapeType = iconType.ToShapeType()
			};
		}

		(FontFamily family, string glyph) = GetGlyphInfo(iconType);
		FontIcon fontIcon = (showEllipse ? new CircleFontIcon() : new FontIcon());
		fontIcon.FontSize = iconSize;
		fontIcon.Text = glyph;
		fontIcon.FontFamily = family;
		return fontIcon;
	}

	private void OnIconChanged(DependencyPropertyChangedEventArgs e)
	{
		if (e.NewValue != e.OldValue)
		{
			UpdateIcon();
		}
	}

	private void UpdateIcon()
	{
		_iconControl = GetIconControl(Icon, IconSize, ShowBackgroundEllipse);
		// SetCurrentValue changes the shown content without discarding a binding or style value on
		// Content.
		base.SetCurrentValue(ContentControl.ContentProperty, _iconControl);
		if (_iconControl is ShapeIconView view)
		{
			BindingOperations.SetBinding(view, ShapeIconView.FillProperty, new Binding("IconColor")
			{
				Source = this
			});
		}

		// Controls take the colour as Foreground; any other element gets it through the inherited
		// TextElement.Foreground attached property.
		if (_iconControl is Control ctrl)
		{
			BindingOperations.SetBinding(ctrl, Control.ForegroundProperty, new Binding("IconColor")
			{
				Source = this
			});
		}
		else if (_iconControl != null)
		{
			BindingOperations.SetBinding(_iconControl, TextElement.ForegroundProperty, new Binding("IconColor")
			{
				Source = this
			});
		}


		// Runs after the rebuild so the new control takes the current size, including the smaller
		// Helvetica size.
		UpdateIconSize();
	}

	private void UpdateIconSize()
	{
		if (_iconControl == null)
		{
			return;
		}
		if (_iconControl is FontIcon fontIcon)
		{
			var size = IconSize;
			if (fontIcon.FontFamily.Source == HelveticaFontFamily.Source)
			{
				size = Math.Ceiling(IconSize - IconSize * MaterialMarginRatio);
			}

			fontIcon.FontSize = size;
			// A circle-backed glyph is made square at the font size only while this view has no
			// explicit Width and Height, which keeps its circle round.
			if (fontIcon is CircleFontIcon && double.IsNaN(Width) && double.IsNaN(Height))
			{
				fontIcon.Width = size;
				fontIcon.Height = size;
			}
		}
		else
		{
			// Shape icons have no font size, so both of their dimensions are set to IconSize.
			_iconControl.Width = IconSize;
			_iconControl.Height = IconSize;
		}
	}
}
