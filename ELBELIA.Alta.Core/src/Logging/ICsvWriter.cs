/*
 * Writes rows of string fields to a file set by Initialize, optionally through a FileSystem.
 */
using System.Collections.Generic;

using DorneBex.Core.IO;

namespace ELBELIA.Alta.Logging
{
    public interface ICsvWriter
    {
        void Initialize(string filePath);

        void Initialize(string filePath, FileSystem fileSystem);
        void Write(IList<string> fields);
    }
}
