/*
 * Computes SHA-1 digests, either for one file or for the combined contents of the files in a
 * directory. For a directory it collects the file paths, taking subdirectories too when asked, and
 * sorts them case-insensitively so the result does not depend on the order the file system lists
 * them in. It then streams every file's bytes into one running hash and closes it by hashing the
 * fixed salt bytes. Only file contents are hashed, in sorted order; names and paths do not enter
 * the digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DorneBex.Core.IO
{
    public static class FileIntegrity
    {
        /// <summary>
        /// Size of each read chunk while streaming; any positive size gives the same digest.
        /// </summary>
        private const int BUFFER_LENGTH = 2000;
        private static readonly byte[] _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// Returns null instead of a hash when no files are found, including a recursive search
        /// that finds none anywhere in the tree, so callers must handle null.
        /// </summary>
        public static byte[] GetDirectoryHash(string directoryName, bool recursive)
        {
            if (string.IsNullOrEmpty(directoryName))
            {
                throw new ArgumentNullException(nameof(directoryName));
            }
            if (!Directory.Exists(directoryName))
            {
                throw new DirectoryNotFoundException(directoryName + " does not seem to exist");
            }

            var files = new List<string>();
            if (recursive == false)
            {
                var filesInDirectory = Directory.GetFiles(directoryName);
                files.AddRange(filesInDirectory.ToList());
            }
            else
            {
                GetAllFiles(directoryName, files);
            }

            if (files.Count == 0)
            {
                return null;
            }

            // Ordinal ignore-case sorting of full paths fixes the order in which contents are fed
            // to the hash, so the same tree always gives the same digest.
            files.Sort((a, b) => String.Compare(a, b, StringComparison.OrdinalIgnoreCase));

            return GetHashOfFiles(files);
        }

        /// <summary>
        /// Returns the SHA1 hash of the file
        /// </summary>
        /// <param name="fileName">file name</param>
        public static byte[] GetFileHash(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            if (File.Exists(fileName) == false)
            {
                throw new FileNotFoundException(fileName + " does not seem to exist");
            }

            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Reads the whole stream and returns the plain 20-byte SHA-1 of the file, with no
                // salt, unlike the directory hash.
                var sha1 = SHA1.Create();
                return sha1.ComputeHash(stream);
            }
        }

        private static byte[] GetHashOfFiles(IEnumerable<string> files)
        {
            var sha1 = SHA1.Create();

            sha1.Initialize();

            var buffer = new byte[BUFFER_LENGTH];

            foreach (var fileName in files)
            {
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int amountOfData;
                    while ((amountOfData = stream.Read(buffer, 0, BUFFER_LENGTH)) > 0)
                    {
                        // Each chunk is added to the running hash; only the first amountOfData
                        // bytes are used, so leftover bytes from an earlier, longer read are
                        // ignored.
                        sha1.TransformBlock(buffer, 0, amountOfData, buffer, 0);
                    }
                }
            }

            // Closes the hash with the salt bytes as the last input; sha1.Hash can only be read
            // after this final call.
            sha1.TransformFinalBlock(_salt, 0, _salt.Length);
            return sha1.Hash;
        }

        /// <summary>
        /// Depth-first: a directory's own files are added before those of its subdirectories; the
        /// caller sorts afterwards, so this order does not matter.
        /// </summary>
        private static void GetAllFiles(string directoryName, List<string> allFiles)
        {
            var filesInDirectory = Directory.GetFiles(directoryName);
            allFiles.AddRange(filesInDirectory);

            var directoriesInDirectory = Directory.GetDirectories(directoryName);
            foreach (var directory in directoriesInDirectory)
            {
                GetAllFiles(directory, allFiles);
            }
        }
    }
}
