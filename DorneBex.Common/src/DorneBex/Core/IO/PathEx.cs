using System.IO;

namespace DorneBex.Core.IO
{
    [Injectable<IPath>(InjectAs.Singleton)]
    public class PathEx : IPath
    {
        public string Combine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        public string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }
    }
}
