// Stand-in for gong-wpf-dragdrop's DragDrop: the DropHandler attached property, which routes an element's drag events to its handler.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

public static class DragDrop
{
    public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
        "DropHandler", typeof(IDropTarget), typeof(DragDrop), new PropertyMetadata(null, OnDropHandlerChanged));

    public static IDropTarget? GetDropHandler(UIElement target) => (IDropTarget?)target.GetValue(DropHandlerProperty);

    public static void SetDropHandler(UIElement target, IDropTarget? value) => target.SetValue(DropHandlerProperty, value);

    private static void OnDropHandlerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        element.PreviewDragEnter -= OnDragEnter;
        element.PreviewDragOver -= OnDragOver;
        element.PreviewDragLeave -= OnDragLeave;
        element.PreviewDrop -= OnDrop;
        // Here, setting a handler is enough to hook the drag events and set AllowDrop. In
        // gong-wpf-dragdrop, the events are hooked by setting IsDropTarget to true, and
        // DropHandler only replaces the handler.
        if (e.NewValue is IDropTarget)
        {
            element.AllowDrop = true;
            element.PreviewDragEnter += OnDragEnter;
            element.PreviewDragOver += OnDragOver;
            element.PreviewDragLeave += OnDragLeave;
            element.PreviewDrop += OnDrop;
        }
    }

    private static void OnDragEnter(object sender, DragEventArgs e) => Route(sender, e, (h, i) => h.DragEnter(i));

    private static void OnDragOver(object sender, DragEventArgs e) => Route(sender, e, (h, i) => h.DragOver(i));

    private static void OnDragLeave(object sender, DragEventArgs e) => Route(sender, e, (h, i) => h.DragLeave(i));

    private static void OnDrop(object sender, DragEventArgs e) => Route(sender, e, (h, i) => h.Drop(i));

    private static void Route(object sender, DragEventArgs e, Action<IDropTarget, IDropInfo> call)
    {
        if (sender is not UIElement element || GetDropHandler(element) is not { } handler)
        {
            return;
        }

        var info = new DropInfo(e.Data);
        call(handler, info);
        if (!info.NotHandled)
        {
            e.Effects = info.Effects;
            e.Handled = true;
        }
    }

    private sealed class DropInfo(object? data) : IDropInfo
    {
        public object? Data { get; } = data;

        public DragDropEffects Effects { get; set; } = DragDropEffects.None;

        public bool NotHandled { get; set; }
    }
}
