/*
 * Turns a bound value into an icon by trying a fixed chain in order: null yields null, an existing
 * control passes through, then a ButtonIcons value, then an app icon specifier, then an
 * IconButtonViewModel's custom content, then a path to an existing image file. The ButtonIcons
 * step builds its element through ButtonIconConverter and, when that yields nothing, asks handlers
 * of the static FindIcon event, which every converter instance shares. An optional Brush parameter
 * recolors the result, and AppIconSize overrides the size of app icons. Values that match nothing
 * convert to null.
 */
using DorneBex.Mvvm;
using DorneBex.Wpf.ViewModels;
using DorneBex.Wpf.VectorImages;
using DorneBex.Wpf.Views;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.ComponentModel;
using WpfControl = System.Windows.Controls.Control;

namespace DorneBex.Wpf.Converters
{
    /// <summary>
    /// Converts anything to an icon (for example, icons in toolbars when using bindings).
    /// </summary>
    public class DynamicIconConverter : IValueConverter
    {
        /// <summary>
        /// Optional specific size to use when converting <see cref="AppIcon"/>s.
        /// </summary>
        public int? AppIconSize { get; set; }

        /// <summary>
        /// Converts the specified <paramref name="value"/> to a <see cref="WpfControl"/>.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="targetType"><see cref="WpfControl"/>.</param>
        /// <param name="parameter">Optional <see cref="Brush"/>.</param>
        /// <param name="culture">Culture.</param>
        /// <returns>A <see cref="WpfControl"/>.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is null)
            {
                return null;
            }

            WpfControl control;
            if (value is WpfControl wpfControl)
            {
                control = wpfControl;
                // The same control instance is returned, so a Brush parameter changes its
                // Foreground wherever that instance is shown.
                if (parameter is Brush b)
                {
                    control.Foreground = b;
                }
                return control;
            }

            object retVal;

            // ButtonIcons is tried before AppIcon, so a string that is valid as both is shown as a
            // button icon.
            if (TryConvertButtonIcon(value, out ButtonIcons buttonIcon))
            {
                FrameworkElement icon = ButtonIconConverter.Convert(buttonIcon, parameter);
                control = icon as WpfControl;
                // FindIcon is raised only here, when a parsed ButtonIcons value yields no element;
                // values that never parse as ButtonIcons do not reach the hook.
                if (icon is null)
                {
                    FindIconArgs args = new(value);
                    RaiseFindIcon(args);
                    if (args.Icon is not null)
                    {
                        control = args.Icon;
                    }
                    else
                    {
                        return null;
                    }
                }
                // A non-null element that is not a Control is returned as is, without the
                // DataContext, brush or size settings below.
                if (control is null)
                {
                    return icon;
                }

                if (value is IconButtonViewModel ibvm)
                {
                    // The wrapper reports every property change of the view model as a change of
                    // its ViewModel property, so template bindings that go through ViewModel
                    // re-evaluate.
                    control.DataContext = new WrapperViewModel(ibvm);
                }

                if (control is AppIconView appIcon)
                {
                    if (parameter is Brush b)
                    {
                        appIcon.IconColor = b;
                    }

                    // Sizes of 15 or below are ignored: an AppIconSize of 12 keeps the icon's own
                    // size, while 24 sets IconSize to 24.
                    if (AppIconSize != null && AppIconSize > 15)
                    {
                        appIcon.IconSize = AppIconSize.Value;
                    }
                }
                else
                {
                    if (parameter is Brush b)
                    {
                        control.Foreground = b;
                    }
                }

                return control;
            }

            if (TryConvertAppIcon(value, out AppIconSpecifier appIconSpecifier))
            {
                control = new AppIconView
                {
                    Icon = appIconSpecifier.Icon
                };

                // A Brush parameter takes precedence, so the specifier's color applies only when
                // no Brush is passed.
                if (parameter is Brush br)
                {
                    ((AppIconView)control).IconColor = br;
                }
                else
                {
                    if (appIconSpecifier.Color.HasValue)
                    {
                        var color = appIconSpecifier.Color.Value;
                        ((AppIconView)control).IconColor = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
                    }
                }

                // AppIconSize above 15 takes precedence: with AppIconSize 12 and a specifier size
                // of 32, the icon gets 32.
                if (AppIconSize != null && AppIconSize > 15)
                {
                    ((AppIconView)control).IconSize = AppIconSize.Value;
                }
                else if (appIconSpecifier.Size.HasValue)
                {
                    ((AppIconView)control).IconSize = appIconSpecifier.Size.Value;
                }

                return control;
            }

            switch (value)
            {
                // Reached when neither earlier step accepted the view model, for example when
                // CustomContent holds a control or file path and Icon is None. The content runs
                // through the whole chain again, and null CustomContent converts to null.
                case IconButtonViewModel b:
                    {
                        // IconButtonViewModel has custom icon setup?
                        retVal = Convert(b.CustomContent, targetType, parameter, culture);
                        break;
                    }
                // Only strings that parsed as neither a ButtonIcons name nor an app icon specifier
                // get here. File.Exists resolves a relative path against the current directory,
                // and any other string drops to the default case and yields null.
                case string str:
                    {
                        // If the string is a path to a file, use it as an image source
                        if (File.Exists(str))
                        {
                            retVal = new Image()
                            {
                                Source = GetBitmapImage(str),
                                Stretch = Stretch.Uniform
                            };
                            break;
                        }
                    }
                    goto default;

                default:
                    {
                        retVal = null;
                        break;
                    }
            }

            return retVal;

            // Gets the bitmap image for a path.
            BitmapImage GetBitmapImage(string path)
            {
                BitmapImage retVal = new();
                retVal.BeginInit();
                // OnLoad reads the whole file during EndInit and then releases it, so the file is
                // not held open. IgnoreImageCache forces a fresh read of a path that was loaded
                // before, so a changed file shows its new contents.
                retVal.CacheOption = BitmapCacheOption.OnLoad;
                retVal.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // new Uri needs an absolute path here, so a relative path that File.Exists accepted
                // is made absolute first.
                retVal.UriSource = new Uri(Path.GetFullPath(path));
                retVal.EndInit();

                return retVal;
            }
        }

        /// <summary>
        /// This converter cannot convert back.
        /// </summary>
        /// <param name="value">V</param>
        /// <param name="targetType">T</param>
        /// <param name="parameter">P</param>
        /// <param name="culture">C</param>
        /// <returns>A value that is either a <see cref="ButtonIcons"/> or null.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only OkIcon and QuestionMark map back; any other control, including ones Convert
            // produced for other icons, gives null.
            if (value is OkIcon)
            {
                return ButtonIcons.OK;
            }
            else if (value is QuestionMark)
            {
                return ButtonIcons.Question;
            }
            else
            {
                return null;
            }
        }

        #region Private

        /// <summary>
        /// Returned on every failed app icon conversion, so the out value is never null and carries
        /// AppIcon.None.
        /// </summary>
        private static readonly AppIconSpecifier NoneAppIconSpecifier = new(AppIcon.None, null, null);

        /// <summary>
        /// Static, so one handler serves every converter instance; handlers share one FindIconArgs,
        /// and a later handler can replace the Icon an earlier one set.
        /// </summary>
        public static event EventHandler<FindIconArgs> FindIcon;

        public static bool TryConvertAppIcon(object value, out AppIconSpecifier iconSpecifier)
        {
            if (value is AppIcon appIcon)
            {
                iconSpecifier = new AppIconSpecifier(appIcon, null, null);
                return true;
            }
            else if (value is string appIconStr)
            {
                if (AppIconSpecifier.TryParse(appIconStr, out iconSpecifier))
                {
                    return true;
                }
                else
                {
                    iconSpecifier = NoneAppIconSpecifier;
                    return false;
                }
            }
            else if (value is IconButtonViewModel buttonVm && buttonVm.CustomContent is AppIcon vmAppIcon)
            {
                iconSpecifier = new AppIconSpecifier(vmAppIcon, null, null);
                return true;
            }
            else if (value is IconButtonViewModel textButtonVm && textButtonVm.CustomContent is string iconText)
            {
                if (AppIconSpecifier.TryParse(iconText, out iconSpecifier))
                {
                    return true;
                }
                else
                {
                    iconSpecifier = NoneAppIconSpecifier;
                    return false;
                }
            }
            else
            {
                iconSpecifier = NoneAppIconSpecifier;
                return false;
            }
        }

        /// <summary>
        /// For a view model with non-null CustomContent that is neither a ButtonIcons value nor a
        /// parseable name, the result falls back to the view model's Icon. CustomContent "xyz" with
        /// Icon OK gives OK and true; with Icon None it gives false.
        /// </summary>
        public static bool TryConvertButtonIcon(object value, out ButtonIcons icon)
        {
            if (value is ButtonIcons buttonIcon)
            {
                icon = buttonIcon;
                return true;
            }
            else if (value is string iconStr)
            {
                // This Enum.TryParse overload is case-sensitive and also accepts numeric text, so
                // "OK" matches ButtonIcons.OK, "ok" does not, and "3" yields the value 3.
                if (Enum.TryParse(iconStr, out ButtonIcons i))
                {
                    icon = i;
                    return true;
                }
                else
                {
                    icon = ButtonIcons.None;
                    return false;
                }
            }
            else if (value is IconButtonViewModel ibvm && ibvm.CustomContent != null)
            {
                if (ibvm.CustomContent is ButtonIcons customButtonIcon)
                {
                    icon = customButtonIcon;
                    return true;
                }
                else if (ibvm.CustomContent is string customIconStr)
                {
                    if (Enum.TryParse(customIconStr, out ButtonIcons i))
                    {
                        icon = i;
                        return true;
                    }
                }

                icon = ibvm.Icon;
                return icon != ButtonIcons.None;
            }
            else
            {
                icon = ButtonIcons.None;
                return false;
            }
        }

        private static void RaiseFindIcon(FindIconArgs e)
        {
            FindIcon?.Invoke(null, e);
        }

        internal sealed class WrapperViewModel : DorneBex.Mvvm.ViewModel.ViewModelBase
        {
            public WrapperViewModel(IconButtonViewModel vm)
            {
                ViewModel = vm ?? throw new ArgumentNullException(nameof(vm));
                this.ViewModel.PropertyChanged += WhenPropertyChanges;
            }

            public IconButtonViewModel ViewModel { get; }

            private void WhenPropertyChanges(object? sender, PropertyChangedEventArgs e)
            {
                OnPropertyChanged(nameof(ViewModel));
            }
        }

        #endregion
    }
}
