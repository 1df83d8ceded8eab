/*
 * Describes a shared file by its source Uri, MIME type, file name and content stream.
 */
using System;
using System.IO;

namespace ELBELIA.Alta
{
    public record SharedFile(Uri Uri, String Mime, String FileName, Stream Stream);
}
