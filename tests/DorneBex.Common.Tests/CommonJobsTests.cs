/*
 * Exercises the shared DorneBex.Core building blocks one at a time: timers, CSV export and import,
 * unit conversion, an LRU cache, an async data channel, a ring buffer, endian-aware byte
 * conversion and license activation. Each test class builds its subject directly and checks it
 * only through its public members. The timer and channel tests wait on TaskCompletionSource tasks
 * or WaitAsync with a five-second limit, so a callback that never runs fails the test with a
 * TimeoutException instead of hanging it. The license test points a LicenseManager at a local
 * HttpListener and at in-memory storage and registration classes declared at the end.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using DorneBex.Core;
using DorneBex.Core.Caching;
using DorneBex.Core.Csv;
using DorneBex.Core.Licensing;
using DorneBex.Core.Timers;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DorneBex.Common.Tests;

public class TimerTests
{
    [Fact]
    public async Task PeriodicOneShotAndWatchdogTimersFire()
    {
        // NullLoggerFactory discards all log output; this provider creates the periodic and
        // one-shot timers, while the watchdog is started through its own static method.
        var provider = new TimerProvider(NullLoggerFactory.Instance);

        var ticks = 0;
        // The callback may run off the test thread, so the count goes through Interlocked. A 20 ms
        // period over 300 ms allows about fifteen ticks, but the test asserts only two to leave
        // room for scheduling delays.
        var periodic = provider.CreatePeriodicTimer(_ => Interlocked.Increment(ref ticks), TimeSpan.FromMilliseconds(20));
        await periodic.Start();
        await Task.Delay(300);
        await periodic.Stop();
        Assert.True(ticks >= 2);

        var fired = new TaskCompletionSource();
        using var oneShot = provider.CreateOneShotTimer(_ => fired.TrySetResult());
        // Start returns true for an idle timer; once the callback has fired, IsRunning must be
        // false, so a one-shot timer is not re-armed after it fires.
        Assert.True(oneShot.Start(TimeSpan.FromMilliseconds(20)));
        await fired.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(oneShot.IsRunning);

        var barked = new TaskCompletionSource();
        // No assertion follows: the await below throws TimeoutException if the watchdog never
        // calls back within five seconds.
        using var watchdog = WatchdogTimer.Start(TimeSpan.FromMilliseconds(30), () => barked.TrySetResult());
        await barked.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task StoppedOneShotTimerDoesNotFire()
    {
        var fired = false;
        using var oneShot = new TimerProvider(NullLoggerFactory.Instance).CreateOneShotTimer(_ => fired = true);
        oneShot.Start(TimeSpan.FromMilliseconds(50));
        // Stop returns true because the 50 ms delay has not yet elapsed; the 150 ms pause is three
        // times that delay, so a callback still scheduled would have run before fired is checked.
        Assert.True(oneShot.Stop());
        await Task.Delay(150);
        Assert.False(fired);
    }

    [Fact]
    public async Task StartingAStartedPeriodicTimerAgainReturns()
    {
        var periodic = new TimerProvider(NullLoggerFactory.Instance).CreatePeriodicTimer(_ => { }, TimeSpan.FromMilliseconds(20));
        await periodic.Start();

        // A second Start on a running timer must complete; WaitAsync turns a hang into a
        // TimeoutException after five seconds.
        await periodic.Start().WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(periodic.IsRunning);
        await periodic.DisposeAsync();
    }

    [Fact]
    public async Task ANewPeriodReachesARunningPeriodicTimer()
    {
        var ticked = new TaskCompletionSource();
        // With a one-hour period, the timer would never tick within the test.
        await using var periodic = new TimerProvider(NullLoggerFactory.Instance).CreatePeriodicTimer(_ => ticked.TrySetResult(), TimeSpan.FromHours(1));
        await periodic.Start();

        // The period is changed while the timer is running; the five-second wait below passes only
        // if the running timer takes up 20 ms instead of waiting out the hour.
        periodic.Period = TimeSpan.FromMilliseconds(20);

        await ticked.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}

public class CsvTests
{
    [Fact]
    public void ExportedRowsWithQuotedAndEmptyFieldsImportBack()
    {
        // The first row's note holds a comma and embedded double quotes, so it must be quoted and
        // escaped on export. The empty middle and last fields check that empty values survive the
        // round trip.
        var payload = new CsvPayload(new List<string> { "Name", "Note", "Value" });
        payload.AddData(new List<string> { "Plot 1", "a, quoted \"note\"", "" });
        payload.AddData(new List<string> { "Plot 2", "", "42" });

        var stream = new MemoryStream();
        // UTF8Encoding(false) writes no byte order mark, so the importer reads exactly the
        // exported text.
        var writer = new StreamWriter(stream, new UTF8Encoding(false));
        new CsvExporter(writer, ",").ExportCsvPayload(payload, true);
        writer.Flush();

        stream.Position = 0;
        // Data holds only the body rows; the header row is not among the two rows counted below.
        var rows = CsvImporter.GetPayload(stream).Data.ToList();

        Assert.Equal(2, rows.Count);
        Assert.Equal(new[] { "Plot 1", "a, quoted \"note\"", "" }, rows[0]);
        Assert.Equal(new[] { "Plot 2", "", "42" }, rows[1]);
    }

    [Fact]
    public void ACancelWaitingAsTheExportEndsReturnsAtOnce()
    {
        var exporter = new CsvExporter(new StreamWriter(new MemoryStream()), ",");
        using var inLastRow = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The handler signals that the export has reached the progress event for its only row,
        // then blocks there until release is set. This holds the export open at its very end.
        exporter.ProgressChanged += (_, _) => { inLastRow.Set(); release.Wait(); };
        var export = Task.Run(() => exporter.ExportCsvPayload(new CsvPayload(new[] { "Name" }, new[] { new[] { "Plot 1" } }), true));
        inLastRow.Wait();
        // Cancel starts while the export is held; the 300 ms sleep gives it time to get under way
        // before the export is released.
        var cancel = Task.Run(() => exporter.Cancel(20_000));
        Thread.Sleep(300);
        release.Set();
        export.Wait();

        // Cancel was given 20_000, yet it must return within 5_000 ms of the release for this
        // assertion to pass.
        Assert.True(cancel.Wait(5_000));
    }

    [Fact]
    public void RowsAfterABlankLineAreImported()
    {
        // The empty line must be skipped rather than ending the import, so Plot 2 still arrives as
        // the second row.
        var stream = new MemoryStream(Encoding.UTF8.GetBytes("Name,Value\nPlot 1,1\n\nPlot 2,2\n"));

        var rows = CsvImporter.GetPayload(stream).Data.ToList();

        Assert.Equal(2, rows.Count);
        Assert.Equal(new[] { "Plot 2", "2" }, rows[1]);
    }

    [Fact]
    public void AByteOrderMarkIsNotReadIntoTheFirstHeaderName()
    {
        var stream = new MemoryStream(Encoding.UTF8.GetBytes("\uFEFFName,Value\nPlot 1,1\n"));

        Assert.Equal("Name", CsvImporter.GetPayload(stream).Header[0]);
    }

    [Fact]
    public void AStreamThatCannotSeekIsImported()
    {
        var zipped = new MemoryStream();
        // leaveOpen keeps zipped usable after the compressor is disposed. Disposing the compressor
        // writes the gzip trailer, so the data is complete before the stream is rewound.
        using (var gzip = new GZipStream(zipped, CompressionMode.Compress, true))
        {
            gzip.Write(Encoding.UTF8.GetBytes("Name,Value\nPlot 1,1\n"));
        }
        zipped.Position = 0;

        // A decompressing GZipStream cannot seek, so the importer has to read it front to back
        // without rewinding.
        var rows = CsvImporter.GetPayload(new GZipStream(zipped, CompressionMode.Decompress)).Data.ToList();

        Assert.Equal(new[] { "Plot 1", "1" }, Assert.Single(rows));
    }
}

public class UnitTests
{
    [Fact]
    public void ConvertsAValueAndBack()
    {
        // 2 m times 3.28084 ft per metre gives 6.56168 ft. The last argument to Assert.Equal
        // rounds both sides to that many decimal places: 4 here, and 6 for the trip back.
        var feet = UnitConverter.ConvertValue(2.0, Unit.Meter, Unit.Feet);
        Assert.Equal(6.56168, feet, 4);
        Assert.Equal(2.0, UnitConverter.ConvertValue(feet, Unit.Feet, Unit.Meter), 6);
    }

    [Fact]
    public void PrecisionCountsTheDecimalPlacesOfAValue()
    {
        // 0.57 and 1.25 both give 2, even though 0.57 has no exact binary double form; a whole
        // value such as 3.0 gives 0.
        Assert.Equal(2, 0.57.Precision());
        Assert.Equal(2, 1.25.Precision());
        Assert.Equal(0, 3.0.Precision());
    }

    [Fact]
    public void InverseConversionWithARatioOfOneKeepsTheValue()
    {
        // Two units are registered under test-only keys; the boxes unit carries an identity
        // converter from TestBins to TestBoxes, which is a ratio of one.
        var bins = Unit.Register("bin", "bins", "TestBins");
        var boxes = Unit.Register("box", "boxes", "TestBoxes", UnitConverter.New("TestBins", "TestBoxes", v => v));
        // Both the double and decimal overloads must return the value unchanged, including zero.
        Assert.Equal(4.0, bins.Convert(4.0, boxes));
        Assert.Equal(0m, bins.Convert(0m, boxes));
    }
}

public class LruCacheTests
{
    [Fact]
    public void EvictsTheLeastRecentlyUsedEntry()
    {
        var created = new List<int>();
        // The capacity is 2, and the factory records each key it is asked to build, so created
        // lists every cache miss.
        var cache = new LruCache<int, string>(k => { created.Add(k); return k.ToString(); }, 2);
        cache.Get(1);
        cache.Get(2);
        cache.Get(1);   // 2 is now the oldest
        cache.Get(3);   // evicts 2

        // Key 1 was built only once, though it was read twice, and key 2 was rebuilt by nothing;
        // created is therefore exactly 1, 2, 3.
        Assert.True(cache.TryGetValue(1, out _));
        Assert.False(cache.TryGetValue(2, out _));
        Assert.True(cache.TryGetValue(3, out _));
        Assert.Equal(new[] { 1, 2, 3 }, created);
    }
}

public class DataChannelTests
{
    [Fact]
    public async Task PassesValuesInOrderToTheReader()
    {
        var received = new List<int>();
        // The handler appends each value it receives; writing 0 to 4 in turn and then completing
        // must leave them in write order.
        await using var channel = DataChannel.CreateUnbounded<int>((v, _) => { received.Add(v); return Task.CompletedTask; });
        for (var i = 0; i < 5; i++)
        {
            await channel.Write(i);
        }

        await channel.Complete(TimeSpan.FromSeconds(5));
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, received);
    }

    [Fact]
    public async Task CompleteWithoutATimeoutWaitsForASlowHandler()
    {
        var received = new List<int>();
        // The handler waits 2.5 s on the channel's token. If Complete cancelled that token or
        // returned early, Task.Delay would throw or the list would still be empty.
        await using var channel = DataChannel.CreateUnbounded<int>(async Task (int v, CancellationToken token) => { await Task.Delay(2500, token); received.Add(v); });
        await channel.Write(1);

        await channel.Complete();

        Assert.Equal(new[] { 1 }, received);
    }
}

public class RingBufferTests
{
    [Fact]
    public void OverwriteKeepsTheNewestItemsWhenOneAddExceedsTheCapacity()
    {
        // Capacity 4 in Overwrite mode. After adding 1 and 2, the six-item add brings the total to
        // eight, so the four oldest (1 to 4) are dropped and 5 to 8 remain.
        var buffer = new RingBuffer<int>(4, RingBuffer<int>.OverflowBehavior.Overwrite);
        buffer.Add(new[] { 1, 2 });

        buffer.Add(new[] { 3, 4, 5, 6, 7, 8 });

        Assert.Equal(4, buffer.Count);
        Assert.Equal(new[] { 5, 6, 7, 8 }, buffer.Remove(4));
    }
}

public class EndianAwareBitConverterTests
{
    [Fact]
    public void RoundTripsBothByteOrders()
    {
        // 0x01020304 is 1, 2, 3, 4 in big-endian order and 4, 3, 2, 1 in little-endian order,
        // whatever the machine's own byte order.
        var big = EndianAwareBitConverter.GetBytes(0x01020304, Endianness.Big);
        var little = EndianAwareBitConverter.GetBytes(0x01020304, Endianness.Little);

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, big);
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, little);
        Assert.Equal(0x01020304, EndianAwareBitConverter.ToInt32(big, 0, Endianness.Big));
        Assert.Equal(0x01020304, EndianAwareBitConverter.ToInt32(little, 0, Endianness.Little));
        Assert.Equal(-1.5f, EndianAwareBitConverter.ToSingle(EndianAwareBitConverter.GetBytes(-1.5f, Endianness.Big), 0, Endianness.Big));
        // Reading at offset 1 skips the leading 0. Little-endian order takes 0xEF as the low byte
        // and 0xBE as the high one, giving 0xBEEF.
        Assert.Equal((ushort)0xBEEF, EndianAwareBitConverter.ToUInt16(new byte[] { 0, 0xEF, 0xBE }, 1, Endianness.Little));
    }
}

public class LicenseTests
{
    [Fact]
    public async Task ActivationAgainstARefusingServerEndsUnlicensed()
    {
        // This server answers every request with an error body, so activation cannot succeed.
        using var server = new RefusingLicenseServer();
        var storage = new MemoryLicenseProvider();
        var manager = new LicenseManager<TestLicense>(
            new LicenseService(server.Url, NullLogger<LicenseService>.Instance),
            storage, new TestRegistration(), NullLogger<LicenseManager<TestLicense>>.Instance);

        var ex = await Assert.ThrowsAsync<LicenseServiceException>(() => manager.Activate("AAAA-BBBB-CCCC-DDDD"));

        // The refusal surfaces as InvalidResponse. Afterwards the manager is not valid and
        // storage.Saved is still null, so a failed activation stores nothing.
        Assert.Equal(LicenseServiceException.StatusCodes.InvalidResponse, ex.StatusCode);
        Assert.False(manager.IsValid);
        Assert.Null(storage.Saved);
        // LastPath shows that the request actually reached the server's /activate path.
        Assert.Equal("/activate", server.LastPath);
        // Validate against the same server also throws, and the manager remains invalid.
        await Assert.ThrowsAsync<LicenseServiceException>(() => manager.Validate());
        Assert.False(manager.IsValid);
    }

    // Licence-server stand-in on this machine: refuses every request.
    private sealed class RefusingLicenseServer : IDisposable
    {
        /// <summary>
        /// Dispose closes the listener, after which IsListening is false and the serving loop ends.
        /// </summary>
        private readonly HttpListener _listener = new();
        public RefusingLicenseServer()
        {
            // Random.Next excludes its upper bound, so the port falls between 20000 and 59999.
            var port = new Random().Next(20000, 60000);
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Requests are served on a background task that nothing awaits; each request records
            // its path and receives the same JSON error.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    LastPath = context.Request.Url!.AbsolutePath;
                    // The status code is left at HttpListener's default of 200, so the refusal is
                    // carried only by the JSON error object.
                    var body = Encoding.UTF8.GetBytes("{\"error\":{\"code\":\"101\",\"message\":\"Invalid software key\"}}");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }
        public string Url { get; }
        public string? LastPath { get; private set; }
        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// A plain property bag implementing ILicense; its reference properties start as null! to
    /// satisfy nullable checks.
    /// </summary>
    public sealed class TestLicense : ILicense
    {
        public Dictionary<string, string> Errors { get; set; } = null!;
        public int? ActivationCount { get; set; }
        public Dictionary<string, LicenseAttribute> Attributes { get; set; } = null!;
        public List<LicenseDevice> Devices { get; set; } = null!;
        public DateTime? ExpirationDate { get; set; }
        public bool Registered { get; set; }
        public string RegistrationNumber { get; set; } = null!;
        public string UnencryptedRegistrationNumber { get; set; } = null!;
        public string SoftwareKey { get; set; } = null!;
        public string UnlockCode { get; set; } = null!;
    }

    /// <summary>
    /// Holds the license in memory. Saved exposes what the manager stored, and both getters return
    /// it as is, including when it is null.
    /// </summary>
    private sealed class MemoryLicenseProvider : ILocalLicenseProvider<TestLicense>
    {
        public TestLicense? Saved { get; private set; }
        public void DeleteStoredLicense() => Saved = null;
        public TestLicense GetStoredLicense() => Saved!;
        public TestLicense Load(string registrationNumber, string encryptionKey) => Saved!;
        public void SaveLicense(TestLicense license) => Saved = license;
    }

    /// <summary>
    /// Returns fixed machine and registration values; IsUnlockCodeValid always returns false, so no
    /// unlock code is accepted locally.
    /// </summary>
    private sealed class TestRegistration : IRegistrationProvider
    {
        public string GetMachineId() => "machine";
        public string GetMachineName() => "machine";
        public string GetRegistrationNumber() => "REG-1";
        public string GetRegistrationNumberEncryptionKey() => "key";
        public bool IsUnlockCodeValid(ILicense license) => false;
    }
}
