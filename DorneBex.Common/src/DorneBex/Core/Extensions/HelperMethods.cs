/*
 * Provides stream and string helpers that work together: a string can be wrapped in a readable
 * in-memory stream, and any stream can be read back as trimmed UTF-8 text. Streams other than
 * MemoryStreams are first copied into memory in chunks by CopyStream. File names are cleaned by
 * removing every character that is invalid in a file name or a path.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DorneBex.Core.Extensions;

public static class HelperMethods
{
    /// <summary>
    /// The input is copied in fixed-size chunks, so it need not be seekable.
    /// </summary>
    public static void CopyStream(Stream input, Stream output)
    {
        var buffer = new byte[81920];
        int len;
        while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            output.Write(buffer, 0, len);
    }

    public static Stream GenerateStreamFromString(string s)
    {
        MemoryStream stream = new MemoryStream();
        // StreamWriter's default UTF-8 encoding matches the UTF-8 decoding used by
        // StringFromStream.
        StreamWriter writer = new StreamWriter(stream);
        writer.Write(s);
        writer.Flush();
        // Rewinds after writing; without this the returned stream would read as empty.
        stream.Position = 0;
        return stream;
    }

    private static readonly string InvalidCharacters =
        $"[{Regex.Escape(new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars()))}]";

    public static string RemoveInvalidCharacters(this string fileName)
    {
        return Regex.Replace(fileName, InvalidCharacters, string.Empty);
    }

    public static string StringFromStream(Stream stream)
    {
        if (stream is MemoryStream memoryStream)
        {
            // ToArray copies the whole buffer whatever the Position is, so a partly read
            // MemoryStream is still decoded from its start.
            return Encoding.UTF8.GetString(memoryStream.ToArray(), 0, (int)memoryStream.Length).Trim();
        }
        
        using var ms = new MemoryStream();
        CopyStream(stream, ms);
        return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length).Trim();
        
    }
}
