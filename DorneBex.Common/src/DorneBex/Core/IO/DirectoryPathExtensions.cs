using System;
using System.Collections.Generic;
using System.IO;

namespace DorneBex.Core.IO
{
    public static class DirectoryPathExtensions
    {
        /// <summary>
        /// If the directory exists, delete all its children.  If it does not exist, create the directory.
        /// </summary>
        /// <param name="directoryPath"> The directory path. </param>
        public static DirectoryPath Clean(this DirectoryPath directoryPath)
        {
            // A missing directory is created together with any missing parents, so after Clean the
            // directory always exists and is empty.
            if (!directoryPath.Exists)
            {
                Touch(directoryPath);
                return directoryPath;
            }

            // Files are deleted before subdirectories, and each subdirectory is removed
            // recursively.
            GetFiles(directoryPath)
                .ForEach(File.Delete);

            GetDirectories(directoryPath)
                .ForEach(d => System.IO.Directory.Delete(d, true));

            return directoryPath;
        }

        /// <summary>
        /// Returns a list of child directories in this directory path.
        /// </summary>
        /// <param name="directoryPath">The directory path.</param>
        /// <param name="searchPattern"> The search pattern. </param>
        /// <param name="searchOption"> The search option. </param>
        public static IReadOnlyList<string> GetDirectories(this DirectoryPath directoryPath, string searchPattern = null, SearchOption? searchOption = null)
        {
            if (directoryPath == null)
            {
                throw new ArgumentNullException(nameof(directoryPath));
            }

            // A missing directory yields an empty list instead of throwing, so callers can
            // enumerate without checking first.
            if (!directoryPath.Exists)
            {
                return Array.Empty<string>();
            }

            // With no pattern and no option, the plain overload is used. A blank pattern with an
            // option given falls back to "*".
            if (!searchOption.HasValue && string.IsNullOrWhiteSpace(searchPattern))
            {
                return System.IO.Directory.GetDirectories(directoryPath);
            }

            searchPattern = string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern;
            if (searchOption == null)
            {
                return System.IO.Directory.GetDirectories(directoryPath, searchPattern);
            }

            return System.IO.Directory.GetDirectories(directoryPath, searchPattern, searchOption.Value);
        }

        public static IReadOnlyList<string> GetFiles(this DirectoryPath directoryPath, string searchPattern = null, SearchOption? searchOption = null)
        {
            if (directoryPath == null)
            {
                throw new ArgumentNullException(nameof(directoryPath));
            }

            if (!directoryPath.Exists)
            {
                return Array.Empty<string>();
            }

            // Same argument rules as GetDirectories: a blank pattern means "*", and a null option
            // means top level only.
            if (!searchOption.HasValue && string.IsNullOrWhiteSpace(searchPattern))
            {
                return System.IO.Directory.GetFiles(directoryPath);
            }

            searchPattern = string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern;
            if (searchOption == null)
            {
                return System.IO.Directory.GetFiles(directoryPath, searchPattern);
            }

            return System.IO.Directory.GetFiles(directoryPath, searchPattern, searchOption.Value);
        }

        /// <summary>
        /// Ensures that the directory path exist.
        /// </summary>
        /// <param name="directoryPath">The path that should be available.If this is a path to a file and does not exist, all parent folders will be made available as directories.</param>
        public static DirectoryPath Touch(this DirectoryPath directoryPath)
        {
            if (directoryPath.Exists)
            {
                return directoryPath;
            }

            // Recursion walks up until an existing ancestor or a null Parent is reached, then
            // creates folders on the way back down.
            if (directoryPath.Parent != null && !directoryPath.Parent.Exists)
            {
                Touch(directoryPath.Parent);
            }

            // CreateDirectory also makes missing parents, so the recursion above only makes the
            // creation order explicit.
            System.IO.Directory.CreateDirectory(directoryPath);
            return directoryPath;
        }

        /// <summary>
        /// Identifies if the directory is the child of the given directory path.
        /// </summary>
        /// <param name="directory">The directory we are testing for the parent.</param>
        /// <param name="parent">The parent directory being tested.</param>
        public static bool HasParent(this DirectoryPath directory, DirectoryPath parent)
        {
            // Starts at the parent, so a directory is never counted as its own parent. The
            // comparison is culture-invariant and ignores case.
            var current = directory.Parent;
            while (current != null)
            {
                if (DirectoryPath.IsSamePath(current, parent))
                {
                    return true;
                }
                current = current.Parent;
            }
            return false;
        }
    }
}
