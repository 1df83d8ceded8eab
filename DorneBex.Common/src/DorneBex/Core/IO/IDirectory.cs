using System;
using System.Collections.Generic;
using System.IO;

namespace DorneBex.Core.IO
{
    /// <summary>
    /// Directory operations behind <see cref="FileSystem.Directory"/>; <see cref="DirectoryEx"/> is the real file system.
    /// </summary>
    public interface IDirectory
    {
        bool Exists(string path);
        DateTime GetCreationTimeUtc(string path);
        DateTime GetCreationTime(string path);
        void CopyDirectory(string path, string destination);
        void CopyDirectory(string path, string destination, bool overwrite);
        void CreateDirectory(string path);
        void CreateDirectory(string path, bool recursive);
        string[] GetDirectories(string path);
        string[] GetDirectories(string path, string searchPattern);
        string[] GetDirectories(string path, string searchPattern, bool recursive);
        string[] GetDirectories(string path, bool recursive);
        string[] GetFiles(string path);
        string[] GetFiles(string path, string searchPattern);
        string[] GetFiles(string path, string searchPattern, bool recursive);
        string[] GetFiles(string path, bool recursive);
        DateTime GetLastAccessTime(string path);
        DateTime GetLastAccessTimeUtc(string path);
        DateTime GetLastWriteTime(string path);
        DateTime GetLastWriteTimeUtc(string path);
        void Move(string source, string destination);
        void SetCreationTimeUtc(string path, DateTime creationTimeUtc);
        void SetCreationTime(string path, DateTime creationTime);
        void SetLastAccessTime(string path, DateTime lastAccessTime);
        void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc);
        void SetLastWriteTime(string path, DateTime lastWriteTime);
        void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc);
        IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption);
        void Delete(string path);
        void Delete(string path, bool recursive);
    }
}
