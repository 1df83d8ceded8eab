using System.IO;

namespace DorneBex.Core.IO
{
    /// <summary>
    /// File operations behind <see cref="FileSystem.File"/>; <see cref="FileEx"/> is the real file system.
    /// </summary>
    public interface IFile
    {
        bool Exists(string path);
        void Copy(string source, string destination);
        void Copy(string source, string destination, bool overwrite);
        Stream Create(string path);
        string ReadAllText(string path);
        void AppendAllText(string path, string contents);
        void Delete(string path);
    }
}
