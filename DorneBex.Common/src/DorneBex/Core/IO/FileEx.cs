using System.IO;

namespace DorneBex.Core.IO
{
    [Injectable<IFile>(InjectAs.Singleton)]
    public class FileEx : IFile
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public void Copy(string source, string destination)
        {
            File.Copy(source, destination);
        }

        public void Copy(string source, string destination, bool overwrite)
        {
            File.Copy(source, destination, overwrite);
        }

        public Stream Create(string path)
        {
            // File.Create truncates an existing file; the caller owns the returned stream and must
            // dispose it.
            return File.Create(path);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public void AppendAllText(string path, string contents)
        {
            File.AppendAllText(path, contents);
        }

        public void Delete(string path)
        {
            // File.Delete does not throw when the file is missing.
            File.Delete(path);
        }
    }
}
