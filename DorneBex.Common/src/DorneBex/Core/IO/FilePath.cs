/*
 * Wraps a file path string and works out its FileInfo, name parts, parent directory and path
 * segments only when they are first needed. Equality and hashing compare the segments of the full
 * path case-insensitively, so two FilePath objects built from differently cased spellings of one
 * location are equal with == and act as the same dictionary key. IsSamePath offers a similar check
 * with a comparison the caller picks. Exists checks the disk each time, while size and name come
 * from the FileInfo created on first use. Touch creates missing parent directories through
 * DirectoryPathExtensions before it creates the file.
 */
using System;
using System.Collections;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorneBex.Core.IO
{
    /// <remarks>
    /// Understands paths to files on disk
    /// </remarks>
    [DebuggerDisplay("{" + nameof(FullPath) + "}")]
    public sealed class FilePath : IEquatable<FilePath>
    {
        /// <summary>
        /// The invalid file-name characters include the directory separator, so ValidateFilename
        /// reports a string that contains folders as invalid.
        /// </summary>
        static readonly Regex InvalidFileNameRegex = new Regex(
                $"[{Regex.Escape(new string(Path.GetInvalidFileNameChars()))}]",
                RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        private readonly Lazy<FileInfo> _fileInfo;
        private readonly Lazy<string> _fileNameWithoutExtension;
        private readonly string _originalPath;
        private readonly Lazy<DirectoryPath> _parent;
        /// <summary>
        /// The full path split at separators, for example "C:\Data\a.txt" gives "C:", "Data" and
        /// "a.txt"; Equals and GetHashCode both use this array, which keeps them consistent.
        /// </summary>
        private readonly Lazy<string[]> _segments;

        public FilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(path));
            }

            _originalPath = path;
            _fileInfo = new Lazy<FileInfo>(() => new FileInfo(path));
            _fileNameWithoutExtension = new Lazy<string>(() => Path.GetFileNameWithoutExtension(_fileInfo.Value.Name));
            _parent = new Lazy<DirectoryPath>(() =>
            {
                var dirname = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(dirname))
                {
                    return null;
                }
                return new DirectoryPath(dirname);
            });
            // Splitting on the platform separators and also on literal '\\' and '/' makes mixed
            // separators in the full path split the same way.
            _segments = new Lazy<string[]>(() => _fileInfo.Value.FullName.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\', '/'));
        }

        /// <summary>
        /// Gets a value indicating whether the file exists.
        /// </summary>
        public bool Exists => File.Exists(_fileInfo.Value.FullName);

        /// <summary>
        /// Gets the file extension for the file.
        /// </summary>
        public string Extension => _fileInfo.Value.Extension;

        /// <summary>
        /// Gets the full path to the file.
        /// </summary>
        public string FullPath => _fileInfo.Value.FullName;

        public string Name => _fileInfo.Value.Name;

        public string NameWithoutExtension => _fileNameWithoutExtension.Value;

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the file does not exist, and keeps its
        /// first value until the FileInfo is refreshed.
        /// </summary>
        public long FileSizeInBytes => _fileInfo.Value.Length;

        public DirectoryPath Parent => _parent.Value;

        public bool Equals(FilePath other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Compares segment by segment with ordinal ignore-case, so "C:\Data\A.txt" equals
            // "c:\data\a.TXT".
            return _segments.Value.SequenceEqual(other._segments.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike Equals, this resolves the original strings again at call time and compares whole
        /// strings with the chosen comparison, without trimming separators.
        /// </summary>
        public static bool IsSamePath(FilePath path1, FilePath path2, StringComparison comparison = StringComparison.InvariantCultureIgnoreCase)
        {
            return string.Equals(Path.GetFullPath(path1._originalPath), Path.GetFullPath(path2._originalPath), comparison);
        }

        public static bool operator ==(FilePath left, FilePath right)
        {
            // The static object.Equals treats two nulls as equal and one null as unequal, and
            // otherwise calls the overridden Equals.
            return Equals(left, right);
        }

        public static explicit operator FilePath(string filePath)
        {
            return new FilePath(filePath);
        }

        public static implicit operator string(FilePath filePath)
        {
            return filePath.FullPath;
        }

        public static bool operator !=(FilePath left, FilePath right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Returns true and an empty array when no invalid characters are found; otherwise it
        /// returns false and one entry per occurrence.
        /// </summary>
        public static bool ValidateFilename(string fileName, out ImmutableArray<string> invalidCharacters)
        {
            MatchCollection matches = InvalidFileNameRegex.Matches(fileName);
            if (matches.Count == 0)
            {
                invalidCharacters = ImmutableArray<string>.Empty;
                return true;
            }

            invalidCharacters = matches.Select(m => m.Value).ToImmutableArray();
            return false;
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        public void Delete()
        {
            if (Exists)
            {
                _fileInfo.Value.Delete();
            }
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || (obj is FilePath other)
                             && Equals(other);
        }

        public override int GetHashCode()
        {
            // Hashes the array element by element with the same ordinal ignore-case comparer that
            // Equals uses, so equal paths always give equal hash codes.
            return ((IStructuralEquatable)_segments.Value).GetHashCode(StringComparer.OrdinalIgnoreCase);
        }

        public FilePath MakeAbsolute()
        {
            return new FilePath(Path.GetFullPath(_originalPath));
        }

        public override string ToString()
        {
            return FullPath;
        }

        /// <summary>
        /// If the file exists, updates the file time stamp to be the current time.
        /// If the file does not exist, creates an empty file.
        /// </summary>
        public void Touch()
        {
            // For an existing file only the last access time is set, to the current local time;
            // contents and size stay unchanged.
            if (Exists)
            {
                _fileInfo.Value.LastAccessTime = DateTime.Now;
            }
            else
            {
                // Parent is null for a bare file name, and the file is then created relative to
                // the current directory.
                if (Parent != null && !Parent.Exists)
                {
                    DirectoryPathExtensions.Touch(Parent);
                }

                if (!_fileInfo.Value.Exists)
                {
                    // Create returns an open FileStream; disposing it right away releases the
                    // handle and leaves an empty file.
                    _fileInfo.Value.Create()
                        .Dispose();
                }
            }
        }
    }
}
