using System.Threading.Tasks;

using DorneBex.Core.IO;

namespace ELBELIA.Alta
{
    /// <summary>
    /// An interface for a class that handles shared files.
    /// </summary>
    public interface IShareService
    {
        /// <summary>
        /// Handles a shared file.
        /// </summary>
        /// <param name="file">The file to handle.</param>
        /// <param name="shareAction">The action to be taken while handling the file.</param>
        /// <returns>An awaitable task.</returns>
        Task HandleSharedFile(SharedFile file, ShareAction shareAction);
        
        /// <summary>
        /// Handles sharing a file.
        /// </summary>
        /// <param name="file">The file to share.</param>
        /// <returns>An awaitable task.</returns>
        Task ShareFile(FilePath file);

        /// <summary>
        /// Determines if a file has a chance of being handled.
        /// </summary>
        /// <param name="file">The file to check.</param>
        /// <returns>The level of handle-ability based on the file type and extension.</returns>
        ShareHandleability DetermineShareHandleability(FilePath file);
    }

    /// <summary>
    /// Determines how well a file might be handled.
    /// </summary>
    public enum ShareHandleability
    {
        /// <summary>
        /// The file can definately be handled.
        /// </summary>
        CanHandle,

        /// <summary>
        /// The file cannot be handled.
        /// </summary>
        CannotHandle,

        /// <summary>
        /// The file may be handled if it is the correct type of file, if that cannot be determined until after reading the file.
        /// </summary>
        CanPossiblyHandle,
    }

    /// <summary>
    /// Actions that may take place while handling a shared file.
    /// </summary>
    public enum ShareAction
    {
        /// <summary>
        /// If the file is accepted, detect if it is a new project or not and then handle it correctly.
        /// </summary>
        Detect,
        /// <summary>
        /// If the file is accepted it is expected to be a new project.
        /// </summary>
        NewMapProject,
    }
}
