/*
 * Wraps a directory path string, which must not be blank, and works out its full path, name and
 * parent only when they are first asked for. Exists checks the disk on every access and is never
 * cached. Conversions to and from string let it stand in wherever a path string is expected.
 * Combining returns a new DirectoryPath or FilePath and leaves this one unchanged. Both delete
 * methods check that the directory exists first, so deleting a missing directory does nothing.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorneBex.Core.IO
{
    public sealed class DirectoryPath
    {
        /// <summary>
        /// Character class built from the platform's invalid path characters. They are escaped so
        /// that any regex metacharacters among them match literally; ValidatePath uses it.
        /// </summary>
        static readonly Regex InvalidPathRegex = new Regex(
                $"[{Regex.Escape(new string(Path.GetInvalidPathChars()))}]",
                RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Created on first use, so constructing a path does no path resolution; FullPath and Name
        /// resolve a relative path against the current directory at that moment, and the result
        /// then stays fixed.
        /// </summary>
        private readonly Lazy<DirectoryInfo> _directoryInfo;
        /// <summary>
        /// The constructor argument as given, kept for IsSamePath and MakeAbsolute, which resolve
        /// it again with Path.GetFullPath each time they are called.
        /// </summary>
        private readonly string _originalPath;
        private readonly Lazy<DirectoryPath> _parent;

        public DirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(path));
            }

            _originalPath = path;
            _directoryInfo = new Lazy<DirectoryInfo>(() => new DirectoryInfo(path));
            // Works from the original string, not the full path: for a bare name such as "logs",
            // Path.GetDirectoryName gives an empty string, and for a root such as "C:\" it gives
            // null, so Parent is null in both cases.
            _parent = new Lazy<DirectoryPath>(() =>
            {
                var dirname = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(dirname))
                {
                    return null;
                }
                return new DirectoryPath(dirname);
            });
        }

        /// <summary>
        /// Gets an indicator whether or not the directory exists.
        /// </summary>
        public bool Exists => Directory.Exists(FullPath);

        /// <summary>
        /// Gets the directory full path.
        /// </summary>
        public string FullPath => _directoryInfo.Value.FullName;

        public string Name => _directoryInfo.Value.Name;

        public DirectoryPath Parent => _parent.Value;

        /// <summary>
        /// Both paths are made absolute and stripped of trailing separators, so "C:\Data\" and
        /// "C:\Data" compare equal; by default case is ignored.
        /// </summary>
        public static bool IsSamePath(DirectoryPath path1, DirectoryPath path2, StringComparison comparison = StringComparison.InvariantCultureIgnoreCase)
        {
            return string.Equals(
                Path.GetFullPath(path1._originalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(path2._originalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), comparison);
        }

        /// <summary>
        /// Goes through the constructor, so a null or whitespace string throws ArgumentException.
        /// </summary>
        public static explicit operator DirectoryPath(string directoryPath)
        {
            return new DirectoryPath(directoryPath);
        }

        /// <summary>
        /// Reads FullPath with no null check, so converting a null DirectoryPath throws
        /// NullReferenceException.
        /// </summary>
        public static implicit operator string(DirectoryPath directoryPath)
        {
            return directoryPath.FullPath;
        }

        /// <summary>
        /// Returns true and an empty array when nothing matches; otherwise it returns false and one
        /// entry per occurrence, in order, so a character that appears twice is listed twice.
        /// </summary>
        public static bool ValidatePath(string path, out ImmutableArray<string> invalidCharacters)
        {
            var matches = InvalidPathRegex.Matches(path);
            if (matches.Count == 0)
            {
                invalidCharacters = ImmutableArray<string>.Empty;
                return true;
            }

            invalidCharacters = matches.Select(m => m.Value).ToImmutableArray();
            return false;
        }

        /// <summary>
        /// Path.Combine returns its second argument unchanged when that argument is rooted, so an
        /// absolute directory argument replaces this path completely.
        /// </summary>
        public DirectoryPath Combine(string directory)
        {
            return new DirectoryPath(Path.Combine(FullPath, directory));
        }

        public FilePath CombineWithFilePath(string filePath)
        {
            return new FilePath(Path.Combine(FullPath, filePath));
        }

        ///<inheritdoc cref="DirectoryInfo.Delete()"/>
        public void Delete()
        {
            // The existence check turns deleting a missing directory into a no-op; a non-empty
            // directory still makes DirectoryInfo.Delete throw IOException.
            if (Exists)
            {
                _directoryInfo.Value.Delete();
            }
        }

        ///<inheritdoc cref="DirectoryInfo.Delete(bool)"/>
        public void DeleteRecursive()
        {
            if (Exists)
            {
                _directoryInfo.Value.Delete(true);
            }
        }

        /// <summary>
        /// Resolves the original string against the current directory as it is now, whereas
        /// FullPath keeps whatever it resolved on first access.
        /// </summary>
        public DirectoryPath MakeAbsolute()
        {
            return new DirectoryPath(Path.GetFullPath(_originalPath));
        }

        public override string ToString()
        {
            return FullPath;
        }
    }
}
