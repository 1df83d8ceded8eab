// Stand-in for gong-wpf-dragdrop's IDropTarget and IDropInfo: a handler told of a drag over an element and of the drop.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

public interface IDropInfo
{
    object? Data { get; }

    DragDropEffects Effects { get; set; }

    bool NotHandled { get; set; }
}

public interface IDropTarget
{
    void DragEnter(IDropInfo dropInfo);

    void DragOver(IDropInfo dropInfo);

    void DragLeave(IDropInfo dropInfo);

    void Drop(IDropInfo dropInfo);
}
