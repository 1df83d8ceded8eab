using System;
using System.Collections.Generic;
using System.IO;

namespace DorneBex.Core.IO
{
    [Injectable<IDirectory>(InjectAs.Singleton)]
    public class DirectoryEx : IDirectory
    {
        private static DirectoryEx _default;

        /// <summary>
        /// Lazy creation is not locked, so two threads racing here can each build an instance; the
        /// instances hold no state, so either one works.
        /// </summary>
        public static DirectoryEx Default => _default ?? (_default = new DirectoryEx());

        /// <summary>
        /// Determines whether the given path refers to an existing directory on disk.
        /// </summary>
        /// <param name="path"> The path to test. </param>
        /// <returns> true if path refers to an existing directory; false if the directory does not exist or an error occurs when trying to determine
        /// if the specified directory exists. </returns>
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Gets the creation date and time of a directory.
        /// </summary>
        /// <param name="path"> The path of the directory for which to obtain creation date and time information. </param>
        /// <returns> A structure that is set to the creation date and time for the specified directory. This value is expressed in UTC time. </returns>
        public DateTime GetCreationTimeUtc(string path)
        {
            return Directory.GetCreationTimeUtc(path);
        }

        /// <summary>
        /// Returns the date and time the directory was created.
        /// </summary>
        /// <param name="path"> The path of the directory. </param>
        /// <returns> A structure set to the date and time the current directory was created. This date and time is expressed in the local time. </returns>
        public DateTime GetCreationTime(string path)
        {
            return Directory.GetCreationTime(path);
        }

        public void CopyDirectory(string path, string destination)
        {
            CopyDirectory(path, destination, false);
        }

        public void CopyDirectory(string path, string destination, bool overwrite)
        {
            if (!Exists(path))
            {
                throw new FileNotFoundException("The source directory does not exist.");
            }

            if (!Exists(destination))
            {
                CreateDirectory(destination);
            }

            // Both listings are taken before anything is created, so a destination nested inside
            // the source is not walked again during the copy.
            var allSourceDirectories = GetDirectories(path, true);
            var allSourceFiles = GetFiles(path, true);
            foreach (var sourceDirectory in allSourceDirectories)
            {
                // Only the leading source path is swapped, so a path that repeats the source text
                // inside it still maps to the right target.
                var destinationDirectory = destination + sourceDirectory.Substring(path.Length);
                if (!Directory.Exists(destinationDirectory))
                {
                    // Directories are created before files are copied, so every file copy finds
                    // its parent folder already in place.
                    CreateDirectory(destinationDirectory);
                }
            }

            var file = new FileEx();
            foreach (var sourceFile in allSourceFiles)
            {
                var destinationFile = destination + sourceFile.Substring(path.Length);
                // Without overwrite, existing destination files are skipped rather than raising an
                // error, so a partial copy can be resumed.
                if (overwrite || !file.Exists(destinationFile))
                    file.Copy(sourceFile, destinationFile, overwrite);
            }
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void CreateDirectory(string path, bool recursive)
        {
            if (recursive)
            {
                CreateDirectoryRecursive(path);
            }
            else
            {
                CreateDirectory(path);
            }
        }

        private static void CreateDirectoryRecursive(string path)
        {
            var foldersToBeCreated = new List<string>();
            // Walks up from the deepest missing folder until one exists or the root is passed. For
            // "a/b/c" where only "a" exists, the list becomes ["a/b", "a/b/c"].
            for (var current = path; !string.IsNullOrEmpty(current) && !Directory.Exists(current); current = Path.GetDirectoryName(current))
            {
                // Inserting at the front keeps the list ordered parent first, which is the order
                // the folders must be created in.
                foldersToBeCreated.Insert(0, current);
            }
            foreach (var folder in foldersToBeCreated)
            {
                Directory.CreateDirectory(folder);
            }
        }

        public string[] GetDirectories(string path, string searchPattern)
        {
            return Directory.GetDirectories(path, searchPattern);
        }

        public string[] GetDirectories(string path, string searchPattern, bool recursive)
        {
            // Maps the bool onto SearchOption; the pattern follows Directory.GetDirectories
            // matching rules.
            return Directory.GetDirectories(path, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        public string[] GetDirectories(string path, bool recursive)
        {
            return GetDirectories(path, "*", recursive);
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public string[] GetFiles(string path, string searchPattern, bool recursive)
        {
            // The non-recursive case returns only the top folder's files.
            if (!recursive)
            {
                return GetFiles(path, searchPattern);
            }

            return Directory.GetFiles(path, searchPattern, SearchOption.AllDirectories);
        }

        public string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public string[] GetFiles(string path, bool recursive)
        {
            return GetFiles(path, "*", recursive);
        }

        public DateTime GetLastAccessTime(string path)
        {
            return Directory.GetLastAccessTime(path);
        }

        public DateTime GetLastAccessTimeUtc(string path)
        {
            return Directory.GetLastAccessTimeUtc(path);
        }

        public DateTime GetLastWriteTime(string path)
        {
            return Directory.GetLastWriteTime(path);
        }

        public DateTime GetLastWriteTimeUtc(string path)
        {
            return Directory.GetLastWriteTimeUtc(path);
        }

        public void Move(string source, string destination)
        {
            Directory.Move(source, destination);
        }

        public void SetCreationTimeUtc(string path, DateTime creationTimeUtc)
        {
            Directory.SetCreationTimeUtc(path, creationTimeUtc);
        }

        public void SetCreationTime(string path, DateTime creationTime)
        {
            Directory.SetCreationTime(path, creationTime);
        }

        public void SetLastAccessTime(string path, DateTime lastAccessTime)
        {
            Directory.SetLastAccessTime(path, lastAccessTime);
        }

        public void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc)
        {
            Directory.SetLastAccessTimeUtc(path, lastAccessTimeUtc);
        }

        public void SetLastWriteTime(string path, DateTime lastWriteTime)
        {
            Directory.SetLastWriteTime(path, lastWriteTime);
        }

        public void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc)
        {
            Directory.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.EnumerateFiles(path, searchPattern, searchOption);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public void Delete(string path)
        {
            Directory.Delete(path);
        }

        public void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
    }
}
