using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DorneBex.Mvvm;
using DorneBex.Wpf.Views;

namespace DorneBex.Wpf.Converters;

/// <summary>
/// A value converter that converts between binding objects and the stateful, interactive
/// icon controls that appear on toolbars and command bars using the <see cref="AppIconView"/>.
/// </summary>
public class ButtonIconConverter : IValueConverter
{
    /// <summary>
    /// Converts a binding object value to the stateful, interactive icon controls that
    /// appear on toolbars and command bars using the <see cref="AppIconView"/>.
    /// </summary>
    /// <param name="value">The binding object value.</param>
    /// <param name="targetType">The target type for the binding object value.</param>
    /// <param name="parameter">The converter parameter with extra information for the conversion.</param>
    /// <param name="culture">The culture information for the conversion.</param>
    /// <returns>A new, stateful, interactive, centered icon control for if the binding value was converted.</returns>
    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not a ButtonIcons, including null, yields null so the binding shows no
        // icon content rather than throwing.
        if (value is ButtonIcons icon)
            return Convert(icon, parameter);
        else
            return default;
    }

    /// <summary>
    /// Converts back a binding object value to the stateful, interactive icon controls that
    /// appear on toolbars and command bars using the <see cref="AppIconView"/>.
    /// </summary>
    /// <param name="value">The binding object value.</param>
    /// <param name="targetType">The target type for the binding object value.</param>
    /// <param name="parameter">The converter parameter with extra information for the conversion.</param>
    /// <param name="culture">The culture information for the conversion.</param>
    /// <returns>The unconverted value.</returns>
    /// <exception cref="NotSupportedException">This converter does not support converting back.</exception>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>
    /// Converts a <see cref="ButtonIcons"/> value to the stateful, interactive icon controls that
    /// appear on toolbars and command bars using the <see cref="AppIconView"/>.
    /// </summary>
    /// <param name="buttonIcon">The <see cref="ButtonIcons"/> value to convert to a stateful, interactive icon control.</param>
    /// <param name="parameter">The converter parameter with extra information for the conversion.</param>
    /// <returns>A new, stateful, interactive, centered icon control for the given buttonIcon value.</returns>
    public static FrameworkElement? Convert(ButtonIcons buttonIcon, object? parameter = default)
    {
        // This switch statement needs to stay in this form because there is not a 1-to-1
        // mapping between the ButtonIcons and the AppIcon.

        Control? iconElement;

        // Every case builds a fresh control, because a WPF element can have only one visual
        // parent; sharing one instance across toolbars would detach it from the earlier button.
        switch (buttonIcon)
        {
            case ButtonIcons.About:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Info };
                    break;
                }
            case ButtonIcons.Accept:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Check };
                    break;
                }
            case ButtonIcons.AddUser:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.AccountPlus };
                    break;
                }
            case ButtonIcons.ApplicationMenu:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Menu };
                    break;
                }
            case ButtonIcons.Back:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Back };
                    break;
                }
            case ButtonIcons.BackToTop:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.UpArrow };
                    break;
                }
            case ButtonIcons.Logo:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.DorneBex };
                    break;
                }
            case ButtonIcons.Battery:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.CarBattery };
                    break;
                }
            case ButtonIcons.BatteryCharging:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.BatteryChargingOutline };
                    break;
                }
            case ButtonIcons.Bluetooth:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Bluetooth };
                    break;
                }
            case ButtonIcons.Camera:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Camera };
                    break;
                }
            case ButtonIcons.Clear:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.BackSpace };
                    break;
                }
            case ButtonIcons.ClearFilter:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.FilterOff };
                    break;
                }
            case ButtonIcons.Close:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Close };
                    break;
                }
            case ButtonIcons.Add:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Plus };
                    break;
                }
            case ButtonIcons.Delete:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Trash };
                    break;
                }
            case ButtonIcons.DownArrow:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.DownArrow };
                    break;
                }
            case ButtonIcons.UpArrow:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.UpArrow };
                    break;
                }
            case ButtonIcons.Email:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Email };
                    break;
                }
            case ButtonIcons.GeneralCancel:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.CloseCircle };
                    break;
                }
            // GeneralCancel and Cancel both map to AppIcon.CloseCircle; several other pairs also share
            // one AppIcon (Add and Insert, Email and Mail, Play and Start, Search and Zoom, Help
            // and Question, About and Info, Refresh and Restart, Done and Mark, User and Users).
            case ButtonIcons.Cancel:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.CloseCircle };
                    break;
                }
            case ButtonIcons.Export:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.ExportIcon };
                    break;
                }
            case ButtonIcons.Import:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Import };
                    break;
                }
            case ButtonIcons.Done:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Check };
                    break;
                }
            case ButtonIcons.Play:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Play };
                    break;
                }
            case ButtonIcons.Insert:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Plus };
                    break;
                }
            case ButtonIcons.User:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Account };
                    break;
                }
            case ButtonIcons.Help:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Question };
                    break;
                }
            case ButtonIcons.Refresh:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Refresh };
                    break;
                }
            case ButtonIcons.ProcessingActivity:
                {
                    // The busy indicator is a spinning progress bar, not an AppIconView, so a
                    // brush parameter later lands on its Foreground instead of IconColor.
                    var progressBar = new ProgressBar()
                    {
                        Style = Application.Current.TryFindResource("MaterialDesignCircularProgressBar") as Style
                    };
                    progressBar.Value = 0;
                    // Indeterminate mode makes the bar spin continuously; Value is set to 0 so no
                    // fill shows.
                    progressBar.IsIndeterminate = true;
                    iconElement = progressBar;
                    break;
                }
            case ButtonIcons.ProgressFirst:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Timer };
                    break;
                }
            case ButtonIcons.ProgressSecond:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Wrench };
                    break;
                }
            case ButtonIcons.ProgressThird:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.CloudUpload };
                    break;
                }
            case ButtonIcons.ProgressFourth:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.CheckCircle };
                    break;
                }
            case ButtonIcons.ProgressFifth:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.CloudDownload };
                    break;
                }
            case ButtonIcons.ProgressSixth:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.AlertCircle };
                    break;
                }
            case ButtonIcons.Restart:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Refresh };
                    break;
                }
            case ButtonIcons.Search:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Magnify };
                    break;
                }
            case ButtonIcons.Save:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Save };
                    break;
                }
            case ButtonIcons.SaveAll:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.DatabaseMarker };
                    break;
                }
            case ButtonIcons.SortAZ:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Sort };
                    break;
                }
            case ButtonIcons.SortZA:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Sort };
                    break;
                }
            case ButtonIcons.Settings:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Cog };
                    break;
                }
            case ButtonIcons.Scan:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.CrossHairs };
                    break;
                }
            case ButtonIcons.Edit:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Pencil };
                    break;
                }
            case ButtonIcons.Mark:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Check };
                    break;
                }
            case ButtonIcons.FirstPage:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.ChevronTripleLeft };
                    break;
                }
            case ButtonIcons.LastPage:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.ChevronTripleRight };
                    break;
                }
            case ButtonIcons.Filter:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Filter };
                    break;
                }
            case ButtonIcons.Stop:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Stop };
                    break;
                }
            case ButtonIcons.Sort:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.SwapVerticalVariant };
                    break;
                }
            case ButtonIcons.Open:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Folder };
                    break;
                }
            case ButtonIcons.Mail:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Email };
                    break;
                }
            case ButtonIcons.Note:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.QuickNote };
                    break;
                }
            case ButtonIcons.Start:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Play };
                    break;
                }
            case ButtonIcons.Users:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Account };
                    break;
                }
            case ButtonIcons.SortRevert:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.ResetArrows };
                    break;
                }
            case ButtonIcons.Lock:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.LockOutline };
                    break;
                }
            case ButtonIcons.Zoom:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Magnify };
                    break;
                }
            case ButtonIcons.Print:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Printer };
                    break;
                }
            case ButtonIcons.Pause:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Pause };
                    break;
                }
            case ButtonIcons.Web:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Web };
                    break;
                }
            // None returns straight away so the brush step below is skipped and no element is
            // created.
            case ButtonIcons.None:
                {
                    return default;
                }
            case ButtonIcons.TrialLogo:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.DorneBexCircle };
                    break;
                }
            case ButtonIcons.Unlock:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.LockOpenOutline };
                    break;
                }
            case ButtonIcons.Undo:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Undo };
                    break;
                }
            case ButtonIcons.Key:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.KeyVariant };
                    break;
                }
            case ButtonIcons.Question:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Question };
                    break;
                }
            case ButtonIcons.Remove:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.MinusCircle };
                    break;
                }
            case ButtonIcons.View:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Show };
                    break;
                }
            case ButtonIcons.Forward:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.RightArrow };
                    break;
                }
            case ButtonIcons.MoreVertical:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.DotsVertical };
                    break;
                }
            case ButtonIcons.MoreHorizontal:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.DotsVertical };
                    break;
                }
            case ButtonIcons.Menu:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Menu };
                    break;
                }
            case ButtonIcons.Info:
                {
                    iconElement = new AppIconView() { Icon = AppIcon.Info };
                    break;
                }
            // Values without a built-in icon are offered to FindCustomIcon subscribers. If none is
            // attached, or none sets IconView, the result is null.
            default:
                {
                    var customArgs = new CustomButtonIconEventArgs(buttonIcon, parameter);
                    RaiseFindCustomIcon(customArgs);

                    // Only a Control can be tinted below, so any other FrameworkElement the
                    // handler supplies is returned as is and the brush parameter is ignored for
                    // it.
                    if (customArgs.IconView is Control control)
                    {
                        iconElement = control;
                    }
                    else
                    {
                        // Returning here skips the brush step, which reads Control.Foreground and
                        // would not compile against a plain FrameworkElement.
                        return customArgs.IconView;
                    }
                    break;
                }
        }

        // Apply the parameter as a brush.
        if (parameter is Brush brush)
        {
            if (iconElement is AppIconView appIconElement)
                appIconElement.IconColor = brush;
            else
                iconElement.Foreground = brush;
        }

        // At this point iconElement is always non-null: every path that could leave it unset has
        // already returned.
        return iconElement;
    }

    /// <summary>
    /// Raised to find a custom icon for a <see cref="ButtonIcons"/> value without a built-in icon.
    /// </summary>
    public static event EventHandler<CustomButtonIconEventArgs>? FindCustomIcon;

    /// <summary>
    /// Raises the custom <see cref="FindCustomIcon"/> event handler.
    /// </summary>
    /// <param name="e">The event arguments for this event.</param>
    private static void RaiseFindCustomIcon(CustomButtonIconEventArgs e)
    {
        // The event is static, so the sender is null; handlers should read everything they need
        // from the args.
        FindCustomIcon?.Invoke(default, e);
    }
}


/// <summary>
/// The event arguments for the <see cref="ButtonIconConverter.FindCustomIcon"/> event handler.
/// </summary>
public class CustomButtonIconEventArgs : EventArgs
{

    /// <summary>
    /// Constructs the <see cref="CustomButtonIconEventArgs"/>.
    /// </summary>
    /// <param name="icon">The <see cref="ButtonIcons"/> identifying the icon to render.</param>
    /// <param name="parameter">The converter parameter with extra data for the conversion.</param>
    public CustomButtonIconEventArgs(ButtonIcons icon, object? parameter)
    {
        Icon = icon;
        Parameter = parameter;
    }

    /// <summary>
    /// Gets the <see cref="ButtonIcons"/> identifying the icon to render.
    /// </summary>
    public ButtonIcons Icon { get; }

    /// <summary>
    /// Gets/Sets the <see cref="FrameworkElement"/> representing the custom icon to render.
    /// </summary>
    public FrameworkElement? IconView { get; set; }

    /// <summary>
    /// Gets the converter parameter with extra data for the conversion
    /// </summary>
    public object? Parameter { get; }
}
