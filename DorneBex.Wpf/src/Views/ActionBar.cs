/*
 * Declares attached properties that let any element carry an action bar's background brush,
 * content, content template and a hide flag, each read and written through a paired static Get/Set
 * accessor. Background, Content and ContentTemplate are registered without metadata, so an element
 * that never sets them reads null; Hide is given an explicit default of false.
 */
using System.Windows;
using System.Windows.Media;

namespace DorneBex.Wpf.Views;

public static class ActionBar
{
    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.RegisterAttached("Background",
            typeof(Brush),
            typeof(ActionBar));

    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.RegisterAttached("Content",
            typeof(object),
            typeof(ActionBar));

    public static readonly DependencyProperty ContentTemplateProperty =
        DependencyProperty.RegisterAttached("ContentTemplate",
            typeof(DataTemplate),
            typeof(ActionBar));

    public static readonly DependencyProperty HideProperty =
        DependencyProperty.RegisterAttached("Hide",
            typeof(bool),
            typeof(ActionBar),
            new PropertyMetadata(false));

    /// <summary>
    /// WPF checks the value's type on SetValue, so the casts in these getters only ever see values
    /// of the registered type or the default.
    /// </summary>
    public static void SetHide(DependencyObject element, bool value) => element.SetValue(HideProperty, value);

    public static bool GetHide(DependencyObject element) => (bool)element.GetValue(HideProperty);

    public static Brush GetBackground(DependencyObject element) => (Brush)element.GetValue(BackgroundProperty);

    public static object GetContent(DependencyObject element) => element.GetValue(ContentProperty);

    public static DataTemplate GetContentTemplate(DependencyObject element) =>
        (DataTemplate)element.GetValue(ContentTemplateProperty);

    public static void SetBackground(DependencyObject element, Brush value) =>
        element.SetValue(BackgroundProperty, value);

    /// <summary>
    /// Content is typed as object, so any value can be attached; how it is shown is left to
    /// whatever reads ContentTemplate.
    /// </summary>
    public static void SetContent(DependencyObject element, object value) => element.SetValue(ContentProperty, value);

    public static void SetContentTemplate(DependencyObject element, DataTemplate value) =>
        element.SetValue(ContentTemplateProperty, value);
}
