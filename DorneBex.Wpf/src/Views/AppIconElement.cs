/*
 * Declares attached Icon and IconSize properties so any element can carry an icon choice and size,
 * read and written through static accessors.
 */
using System.Windows;
using DorneBex.Mvvm;

namespace DorneBex.Wpf.Views;

/// <summary>
/// Attached icon settings; an element with none set reads AppIcon.None at size 20.
/// </summary>
public static class AppIconElement
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon",
            typeof(AppIcon),
            typeof(AppIconElement),
            new PropertyMetadata(AppIcon.None));

    /// <summary>
    /// The default of 20 is the same size that AppIconControlConverter passes when it builds an
    /// icon control.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.RegisterAttached("IconSize",
            typeof(double),
            typeof(AppIconElement),
            new PropertyMetadata(20d));

    public static AppIcon GetIcon(DependencyObject element) =>
        (AppIcon)element.GetValue(IconProperty);

    public static double GetIconSize(DependencyObject element) =>
        (double)element.GetValue(IconSizeProperty);

    public static void SetIcon(DependencyObject element, AppIcon value) =>
        element.SetValue(IconProperty, value);

    /// <summary>
    /// WPF rejects a boxed value whose type differs from the registered double, so a boxed int
    /// would fail in a raw SetValue call; this typed setter converts it to double first.
    /// </summary>
    public static void SetIconSize(DependencyObject element, double value) =>
        element.SetValue(IconSizeProperty, value);
}
