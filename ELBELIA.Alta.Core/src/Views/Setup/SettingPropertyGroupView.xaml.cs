/*
 * Shows a fade overlay at each edge of a scroll viewer only while more content lies beyond that
 * edge, rechecking on load and on every scroll.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ELBELIA.Alta.ViewModels.Setup;
using DorneBex.Core;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views.Setup;

[AutoView(typeof(SettingPropertyGroupViewModel))]
public partial class SettingPropertyGroupView : IWinView<SettingPropertyGroupViewModel>
{
    public SettingPropertyGroupView()
        => InitializeComponent();

    private void ScrollViewerLoaded(object sender, RoutedEventArgs e)
        => ToggleGradients(sender as ScrollViewer);

    private void ScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        => ToggleGradients(sender as ScrollViewer);

    private void ToggleGradients(ScrollViewer? sViewer)
    {
        if (sViewer is null) return;

        // Hidden only when the offset equals ScrollableHeight. If the content fits, both are 0, so
        // the fade stays hidden.
        BottomFade.Visibility = Math.Abs(sViewer.VerticalOffset - sViewer.ScrollableHeight) < Double.Epsilon
            ? Visibility.Hidden
            : Visibility.Visible;
        // Any offset below one unit counts as the top.
        TopFade.Visibility = sViewer.VerticalOffset < 1
            ? Visibility.Hidden
            : Visibility.Visible;
    }
}
