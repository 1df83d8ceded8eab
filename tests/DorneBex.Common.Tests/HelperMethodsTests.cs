/*
 * Checks that HelperMethods.StringFromStream reads a decompressing GZipStream, which cannot seek,
 * and returns its text trimmed: " plot 1 " comes back as "plot 1".
 */
using System.IO.Compression;
using System.Text;
using DorneBex.Core.Extensions;
using Xunit;

namespace DorneBex.Common.Tests;

public class HelperMethodsTests
{
    [Fact]
    public void StringFromStreamReadsANonSeekableStream()
    {
        var packed = new MemoryStream();
        using (var zip = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true))
        {
            zip.Write(Encoding.UTF8.GetBytes(" plot 1 "));
        }

        packed.Position = 0;
        using var unpacked = new GZipStream(packed, CompressionMode.Decompress);
        Assert.Equal("plot 1", HelperMethods.StringFromStream(unpacked));
    }
}
