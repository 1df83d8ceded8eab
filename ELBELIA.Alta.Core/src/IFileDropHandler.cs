using GongSolutions.Wpf.DragDrop;

using DorneBex.Core.IO;

namespace ELBELIA.Alta
{
    /// <summary>
    /// An interface for an object that handles dropped files.
    /// </summary>
    public interface IFileDropHandler
    {
        /// <summary>
        /// Called when a file is dropped on this view.
        /// </summary>
        /// <param name="dropInfo">Information about the file that was dropped.</param>
        /// <param name="filepath">The path of the dropped file.</param>
        /// <returns>True if the drop is handled, otherwise false.</returns>
        bool Drop(IDropInfo dropInfo, FilePath filepath);
    }
}
