/*
 * Drives the GIS stack end to end against in-process fakes: a FakeSerialPort fed with NMEA and UBX
 * bytes, and a TestCaster that serves NTRIP source tables and chunked correction streams over
 * loopback TCP. The tests cover receiver detection, NMEA parsing and checksum rejection, a UBX
 * configuration read and a refused write, NTRIP connect, login refusal, chunk framing and drop
 * reporting, coordinate parsing and projection, and position averaging. Shared helpers build
 * checksummed NMEA sentences, UBX frames and HTTP chunks. WaitUntil polls for asynchronous results
 * for up to 15 seconds.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Text;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Ublox;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Ntrip;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Windows.Services;
using Microsoft.Extensions.Logging.Abstractions;
using ProjNet.CoordinateSystems;
using Xunit;

namespace DorneBex.Gis.Tests;

public class GisJobsTests
{
    /// <summary>
    /// NullLoggerFactory discards all logging; one instance serves every test.
    /// </summary>
    private static readonly NullLoggerFactory Logs = NullLoggerFactory.Instance;

    [Fact]
    public async Task NmeaStreamThroughSerialPortGivesPositionsFixQualityAndSatellitesAndDropsBadChecksum()
    {
        var port = new FakeSerialPort();
        await using var provider = new SerialPortGnssDataProvider(port, false);
        using var receiver = new NmeaGnssReceiver(Logs);
        var positions = new ConcurrentQueue<GnssPosition>();
        var checksumFailures = 0;
        receiver.GnssPositionReceived += (_, e) => positions.Enqueue(e.Position);
        receiver.NmeaChecksumFailed += (_, _) => Interlocked.Increment(ref checksumFailures);

        var start = DateTime.UtcNow.AddSeconds(-30);
        // Detection starts before any bytes are fed, so the receiver is already listening when the
        // first epoch arrives.
        var detection = receiver.Detect(provider);
        // Waiting for Opened ensures the provider has enabled the port and given it a receiver;
        // Feed before that would dereference a null receiver.
        await port.Opened;
        port.Feed(Epoch(start, "4807.038"));
        // One clean epoch is expected to be enough for detection to succeed.
        Assert.Equal(DetectionResult.Success, await detection);

        // The second epoch's GGA is altered after its checksum was made.
        port.Feed(Epoch(start.AddSeconds(1), "4807.100").Replace("GPGGA," + Time(start.AddSeconds(1)) + ",4807.100", "GPGGA," + Time(start.AddSeconds(1)) + ",4807.900"));
        port.Feed(Epoch(start.AddSeconds(2), "4807.200"));
        port.Feed(Epoch(start.AddSeconds(3), "4807.300"));

        // Waits for the third epoch: 4807.200 is 48 + 7.2/60 = 48.12, while the altered 4807.900
        // would give 48.131667 and must never appear.
        await WaitUntil(() => positions.Any(p => Math.Abs(p.Latitude - (48 + 7.2 / 60)) < 1e-9));
        Assert.Equal(1, checksumFailures);
        Assert.DoesNotContain(positions, p => Math.Abs(p.Latitude - (48 + 7.9 / 60)) < 1e-6);
        var first = positions.First();
        // NMEA ddmm.mmm: 4807.038 is 48 degrees plus 7.038 minutes, 48.1173; 01131.000 is 11
        // degrees 31 minutes, 11.516667.
        Assert.Equal(48 + 7.038 / 60, first.Latitude, 9);
        Assert.Equal(11 + 31.0 / 60, first.Longitude, 9);
        Assert.Equal(545.4, first.SeaLevelAltitude, 6);
        Assert.Equal(FixQuality.GPS, first.FixQuality);
        // GGA quality 1 reads as GPS and the satellite field 08 as eight.
        Assert.Equal(8, first.SatellitesInFix);
        Assert.Equal(FixQuality.GPS, receiver.FixQuality);
        // Satellites in view come from the two GSV sentences; those used come from the GSA list,
        // whose empty slots are skipped, leaving 4, 5, 9, 12 and 24.
        Assert.Equal(8, receiver.SatelliteInfo.Satellites.Count);
        Assert.Equal([4, 5, 9, 12, 24], receiver.SatelliteInfo.SatellitesInFix.Select(s => s.Id).Order());
    }

    [Fact]
    public async Task UbloxReceiverIsDetectedAndAnswersConfigurationCommandsOverTheSameStream()
    {
        var port = new FakeSerialPort();
        await using var provider = new SerialPortGnssDataProvider(port, false);
        using var receiver = new ArcherGnssExpansionReceiver(Logs, null!);
        // NMEA text is mixed into the replies, so the receiver has to pick UBX frames out of a
        // stream that also carries NMEA.
        var nmeaNoise = Encoding.ASCII.GetBytes(Nmea("GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1"));
        byte[]? valGetRequest = null;
        // Only writes of at least 8 bytes (6-byte header plus 2 checksum bytes) that start with
        // the UBX sync bytes 0xB5 0x62 get a reply, chosen by class and id.
        port.Respond = written =>
        {
            if (written.Length < 8 || written[0] != 0xB5 || written[1] != 0x62)
            {
                return null;
            }

            return (written[2], written[3]) switch
            {
                // MON-VER poll: software, hardware and extension strings naming the module.
                (0x0A, 0x04) => [.. nmeaNoise, .. Ubx(0x0A, 0x04, [.. Padded("ROM SPG 1.51", 30), .. Padded("00190000", 10),
                    .. Padded("PROTVER=27.31", 30), .. Padded("MOD=ZED-F9P", 30)])],
                // CFG-VALGET: CFG-RATE-MEAS holds 200 ms, then the acknowledgement.
                (0x06, 0x8B) => [.. Ubx(0x06, 0x8B, [0x01, 0x00, 0x00, 0x00, 0x01, 0x00, 0x21, 0x30, 200, 0]), .. nmeaNoise,
                    .. Ubx(0x05, 0x01, [0x06, 0x8B])],
                // CFG-VALSET is refused.
                (0x06, 0x8A) => Ubx(0x05, 0x00, [0x06, 0x8A]),
                _ => null
            };
        };

        Assert.Equal(DetectionResult.Success, await receiver.Detect(provider));

        // The cast assumes the receiver hands back an UpdateRateConfiguration for the UpdateRate
        // key.
        var updateRate = (UpdateRateConfiguration)receiver.GetConfiguration((int)UbloxConfigurationKeys.UpdateRate)!;
        // The wrapper keeps the existing responder and records the first CFG-VALGET frame written;
        // ??= leaves it unchanged once set, and other frames keep it null.
        port.Respond = Wrap(port.Respond, w => valGetRequest ??= w[2] == 0x06 && w[3] == 0x8B ? w : null);
        await updateRate.Refresh(receiver);
        // A 200 ms measurement period is five per second, read as ReceiverUpdateRates.Five.
        Assert.Equal(ReceiverUpdateRates.Five, updateRate.Parameter.SelectedItem.Item);
        // The poll asks the RAM layer for key 0x30210001.
        Assert.Equal<byte>([0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x21, 0x30], valGetRequest![6..14]);

        updateRate.Parameter.Select(ReceiverUpdateRates.Ten);
        // Saving 10 Hz sends a CFG-VALSET, which Respond answers with ACK-NAK, so Save is expected
        // to throw.
        await Assert.ThrowsAsync<ReceiverCommandFailedException>(() => updateRate.Save(receiver));
    }

    [Fact]
    public async Task NtripClientReadsTheSourceTableOfALocalCaster()
    {
        // The handler writes the whole table whatever the request; the connection closes when it
        // returns.
        await using var caster = new TestCaster((request, stream, ct) => stream.WriteAsync(SourceTable, ct).AsTask());

        // skipCache is set, and Requests.Single below confirms that exactly one request reached
        // the caster.
        var table = await NtripSourceTable.Fetch("127.0.0.1", caster.Port, new NtripSocketProvider(Logs),
            NullLogger<NtripSourceTable>.Instance, false, null, skipCache: true);

        Assert.StartsWith("GET / HTTP/1.1", caster.Requests.Single());
        Assert.Equal(["MOUNT1", "MOUNT2"], table.Streams.Select(s => s.MountPoint));
        // The NMEA field of each STR line, 1 for MOUNT1 and 0 for MOUNT2, becomes NmeaRequired,
        // and the latitude keeps its text form.
        Assert.True(table.Streams[0].NmeaRequired);
        Assert.False(table.Streams[1].NmeaRequired);
        Assert.Equal("39.70", table.Streams[1].Latitude);
    }

    [Fact]
    public async Task NtripCorrectionStreamReachesTheReceiverPort()
    {
        byte[] rtcm1 = [0xD3, 0x00, 0x04, 0x3E, 0xD0, 0x01, 0x02, 0x11, 0x22, 0x33];
        byte[] rtcm2 = [0xD3, 0x00, 0x02, 0x40, 0x50, 0xAA, 0xBB, 0xCC];
        await using var caster = new TestCaster(async (request, stream, ct) =>
        {
            // The source table request is answered as in the table test; any other request is the
            // mount point request.
            if (request.StartsWith("GET / "))
            {
                await stream.WriteAsync(SourceTable, ct);
                return;
            }

            // An NTRIP 2 reply with chunked transfer encoding; only the RTCM bytes, without chunk
            // framing, should reach the serial port.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nNtrip-Version: Ntrip/2.0\r\nTransfer-Encoding: chunked\r\n\r\n"), ct);
            await stream.WriteAsync(Chunk(rtcm1), ct);
            // The 200 ms gap puts the two chunks in separate reads, so forwarding has to carry on
            // past the first read.
            await Task.Delay(200, ct);
            await stream.WriteAsync(Chunk(rtcm2), ct);
            // The stream is then held open until disposal cancels the token, so the connection is
            // still up when its state is checked.
            await Task.Delay(Timeout.Infinite, ct);
        });
        var port = new FakeSerialPort();
        await using var provider = new SerialPortGnssDataProvider(port, false);
        await provider.Enable();
        using var receiver = new NmeaGnssReceiver(Logs);
        using var controller = new NtripController(receiver, provider, new NtripSocketProvider(Logs), Logs);

        await controller.Connect("127.0.0.1", caster.Port, "MOUNT2", NTripAuthenticationType.None, new NetworkCredential("", ""),
            sendGga: false, useTlsSsl: false, proxyCredentials: null, useDirectIp: false);

        // Waits until both frames' bytes have been written, then compares the exact sequence,
        // which rules out any chunk header or CRLF on the port.
        await WaitUntil(() => port.Written.Length >= rtcm1.Length + rtcm2.Length);
        Assert.Equal([.. rtcm1, .. rtcm2], port.Written);
        Assert.Equal(NtripConnectionState.Connected, controller.ConnectionState);
        // The source table was read first to learn whether MOUNT2 needs a GGA.
        Assert.StartsWith("GET / HTTP/1.1", caster.Requests[0]);
        Assert.StartsWith("GET /MOUNT2 HTTP/1.1", caster.Requests[1]);
        controller.Disconnect();
    }

    [Fact]
    public async Task NtripConnectFailsWithUnauthorizedWhenTheCasterRefusesTheLogin()
    {
        // Source table requests get the table; the mount request gets a bare 401 head.
        await using var caster = new TestCaster((request, stream, ct) => stream.WriteAsync(
            request.StartsWith("GET / ") ? SourceTable : Encoding.ASCII.GetBytes("HTTP/1.1 401 Unauthorized\r\n\r\n"), ct).AsTask());
        var port = new FakeSerialPort();
        await using var provider = new SerialPortGnssDataProvider(port, false);
        using var receiver = new NmeaGnssReceiver(Logs);
        using var controller = new NtripController(receiver, provider, new NtripSocketProvider(Logs), Logs);

        // Connect is expected to throw an IOException carrying the NtripUnauthorized resource text
        // and to leave the controller unconnected.
        var error = await Assert.ThrowsAsync<IOException>(() => controller.Connect("127.0.0.1", caster.Port, "MOUNT2",
            NTripAuthenticationType.Basic, new NetworkCredential("user", "wrong"), false, false, null, false));

        Assert.Equal(Properties.Resources.NtripUnauthorized, error.Message);
        Assert.False(controller.Connected);
        // Basic authentication sends base64 of user:password, so the request head must carry the
        // encoding of user:wrong.
        Assert.Contains(caster.Requests, r => r.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:wrong"))));
    }

    [Fact]
    public async Task NtripCorrectionsArriveWhenAChunkSizeLineIsSplitAfterItsCarriageReturn()
    {
        byte[] rtcm = [0xD3, 0x00, 0x04, 0x3E, 0xD0, 0x01, 0x02, 0x11, 0x22, 0x33];
        await using var caster = new TestCaster(async (request, stream, ct) =>
        {
            if (request.StartsWith("GET / "))
            {
                await stream.WriteAsync(SourceTable, ct);
                return;
            }

            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nNtrip-Version: Ntrip/2.0\r\nTransfer-Encoding: chunked\r\n\r\n"), ct);
            // The size line's line feed comes in a later read than its carriage return.
            await stream.WriteAsync("A\r"u8.ToArray(), ct);
            // Chunk size A is hex for 10, the length of rtcm; the pause makes the CR and the LF of
            // the size line arrive in different reads.
            await Task.Delay(200, ct);
            await stream.WriteAsync((byte[])[.. "\n"u8.ToArray(), .. rtcm, .. "\r\n"u8.ToArray()], ct);
            await Task.Delay(Timeout.Infinite, ct);
        });
        var port = new FakeSerialPort();
        await using var provider = new SerialPortGnssDataProvider(port, false);
        await provider.Enable();
        using var receiver = new NmeaGnssReceiver(Logs);
        using var controller = new NtripController(receiver, provider, new NtripSocketProvider(Logs), Logs);

        await controller.Connect("127.0.0.1", caster.Port, "MOUNT2", NTripAuthenticationType.None, new NetworkCredential("", ""),
            sendGga: false, useTlsSsl: false, proxyCredentials: null, useDirectIp: false);

        await WaitUntil(() => port.Written.Length >= rtcm.Length);
        // The port must hold exactly the ten payload bytes, with no LF or CRLF from the framing.
        Assert.Equal(rtcm, port.Written);
        controller.Disconnect();
    }

    [Fact]
    public async Task NtripClientReportsTheDropWhenTheCasterClosesTheStream()
    {
        await using var caster = new TestCaster(async (request, stream, ct) =>
        {
            if (request.StartsWith("GET / "))
            {
                await stream.WriteAsync(SourceTable, ct);
                return;
            }

            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nNtrip-Version: Ntrip/2.0\r\nTransfer-Encoding: chunked\r\n\r\n"), ct);
            // After this chunk the handler waits 500 ms and returns, and the using block around
            // the client in TestCaster closes the socket.
            await stream.WriteAsync(Chunk([0xD3, 0x00, 0x02, 0x40, 0x50, 0xAA, 0xBB, 0xCC]), ct);
            // The caster then closes the connection.
            await Task.Delay(500, ct);
        });
        var port = new FakeSerialPort();
        await using var provider = new SerialPortGnssDataProvider(port, false);
        using var receiver = new NmeaGnssReceiver(Logs);
        using var controller = new NtripController(receiver, provider, new NtripSocketProvider(Logs), Logs);

        await controller.Connect("127.0.0.1", caster.Port, "MOUNT2", NTripAuthenticationType.None, new NetworkCredential("", ""),
            sendGga: false, useTlsSsl: false, proxyCredentials: null, useDirectIp: false);

        // Polls Connected for up to 15 seconds after the close.
        await WaitUntil(() => !controller.Connected);
        Assert.Equal(NtripConnectionState.Disconnected, controller.ConnectionState);
        // An unexpected drop is told apart from a stop the user asked for.
        Assert.Equal(NtripState.Disconnected, controller.State);
    }

    [Fact]
    public void SourceTableLineIsReadTheSameUnderACommaDecimalCulture()
    {
        // CurrentCulture is switched to French, which writes decimals with a comma, and the
        // finally block restores it so later code on this thread is unaffected.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            var mount = NtripStreamDescriptor.FromString("STR;MOUNT1;Boulder;RTCM 3.2;1004(1),1005(10);2;GPS+GLO;NET1;USA;40.00;-105.00;1;0;sNTRIP;none;B;N;9600;");

            // Coordinates are kept as the original text, so 40.00 reads the same under any
            // culture.
            Assert.Equal("40.00", mount.Latitude);
            Assert.Equal("-105.00", mount.Longitude);
            Assert.True(mount.NmeaRequired);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void NmeaSentencesWithAFourDigitTimeFractionOrAZeroDateStillParse()
    {
        // Nmea appends CRLF after the checksum, and TrimEnd removes it; the four-digit fraction
        // .1234 is expected to read as 123 ms.
        Assert.True(NmeaString.TryParseString<NmeaStringGga>(Nmea("GPGGA,123519.1234,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,").TrimEnd(), out var gga));
        Assert.Equal(new TimeSpan(0, 12, 35, 19, 123), gga.UtcTime!.Value.TimeOfDay);

        // A receiver without a fix may send an all-zero date.
        Assert.True(NmeaString.TryParseString<NmeaStringRmc>(Nmea("GPRMC,123519.00,V,,,,,,,000000,,,N").TrimEnd(), out var rmc));
        // The zero date field 000000 is expected to parse as DateTime.MinValue instead of failing.
        Assert.Equal(DateTime.MinValue, rmc.Date);
    }

    [Fact]
    public void CoordinatesLessThanOneDegreeWestOrSouthKeepTheirSign()
    {
        // Minus zero carries no sign as a number, so the sign has to come from the text: 0 degrees
        // 30 minutes is 0.5, made -0.5.
        Assert.True(GnssPosition.TryParse("-0 30", PositionFormats.DegreesMinutes, out var signed, CultureInfo.InvariantCulture));
        Assert.Equal(-0.5, signed, 9);

        // Here the hemisphere letter W gives the sign, and input without the seconds field is
        // still expected to parse under this format.
        Assert.True(GnssPosition.TryParse("0 30 W", "DD MM SS.SSSSSS I", out var west, CultureInfo.InvariantCulture));
        Assert.Equal(-0.5, west, 9);
    }

    [Fact]
    public async Task Wgs84PositionTransformsToUtmZone31North()
    {
        // ProjNet's WGS84_UTM(31, true) is UTM zone 31 north with EPSG code 32631, which
        // TestDirectory returns for that SRID.
        var utm31 = ProjectedCoordinateSystem.WGS84_UTM(31, true);
        var services = new SpatialReferenceServices(new TestDirectory(utm31), NullLogger.Instance);
        var position = new GnssPosition(DateTime.UtcNow, 52.0, 5.0, 0.0);

        // Zone 31 spans 0 to 6 E: floor((5 + 180) / 6) + 1 = 31.
        Assert.Equal(31, SpatialReferenceServices.GetUtmZone(position).Item1);
        await services.UpdateTargetSrid(32631);
        // Transform writes X, Y and Srid into the same position object.
        services.Transform(position);

        // Reference from the Krüger series on WGS84.
        Assert.Equal(637294.366, position.X, 0.01);
        Assert.Equal(5762926.813, position.Y, 0.01);
        Assert.Equal(32631, position.Srid);
    }

    [Fact]
    public async Task PositionAveragingOverFixesLeavesTheOutlierOut()
    {
        using var fixes = new Subject<GnssPosition>();
        // The averager reads the session's PositionCaptured, so positions pushed into the Subject
        // reach it.
        using var averager = new GnssPositionAverager(new TestSession(fixes));
        for (var i = 0; i < 6; i++)
        {
            // Six positions step by 1e-6 degrees, latitudes 45.000000 to 45.000005 with mean
            // 45.0000025, and longitudes likewise around 7.0000025.
            fixes.OnNext(new GnssPosition(DateTime.UtcNow, 45.0 + (i * 1e-6), 7.0 + (i * 1e-6), 100.0));
        }

        // The seventh lies 0.001 degrees, about 111 m, further north; its longitude equals the
        // mean, so only its latitude sets it apart.
        fixes.OnNext(new GnssPosition(DateTime.UtcNow, 45.001, 7.0000025, 100.0));

        var average = await averager.CompleteAveraging();

        // All seven are counted as averaged while one is flagged, and the means match those of the
        // six clustered positions.
        Assert.Equal(7, average.AveragedPositions);
        Assert.Equal(1, average.OutlierCount);
        Assert.Equal(45.0000025, average.Latitude, 7);
        Assert.Equal(7.0000025, average.Longitude, 7);
        Assert.Equal(100.0, average.SeaLevelAltitude, 6);
    }

    [Fact]
    public async Task NmeaDeviceGivesPositionsAgainAfterDisableAndEnable()
    {
        var port = new FakeSerialPort();
        await using var provider = new SerialPortGnssDataProvider(port, false);
        using var device = new NmeaGnssDevice(provider, NullLogger<NmeaGnssDevice>.Instance);
        var positions = new ConcurrentQueue<GnssPosition>();
        device.GnssPositionReceived += (_, e) => positions.Enqueue(e.Position);

        var start = DateTime.UtcNow.AddSeconds(-10);
        // Enable, Disable and Enable again; data fed after the second Enable must still reach the
        // device's position event.
        await device.Enable();
        await device.Disable();
        await device.Enable();
        port.Feed(Epoch(start, "4807.038"));
        port.Feed(Epoch(start.AddSeconds(1), "4807.100"));

        await WaitUntil(() => !positions.IsEmpty);
        Assert.Equal(48 + 7.038 / 60, positions.First().Latitude, 9);
    }

    [Fact]
    public async Task DetectionCancelledAfterNonNmeaDataIsATimeout()
    {
        var port = new FakeSerialPort();
        await using var provider = new SerialPortGnssDataProvider(port, false);
        using var receiver = new NmeaGnssReceiver(Logs);
        using var cancel = new CancellationTokenSource();

        var detection = receiver.Detect(provider, cancel.Token);
        await port.Opened;
        // Text with no $ or checksum gives the receiver nothing to recognise as NMEA.
        port.Feed("garbage without a sentence");
        await Task.Delay(200);
        // Cancelling after 200 ms is expected to report Timeout rather than throw.
        await cancel.CancelAsync();

        Assert.Equal(DetectionResult.Timeout, await detection);
    }

    [Fact]
    public void CustomSystemsWithoutAuthorityCodeEachGetTheirOwnTransformation()
    {
        var utm31 = ProjectedCoordinateSystem.WGS84_UTM(31, true);
        var utm32 = ProjectedCoordinateSystem.WGS84_UTM(32, true);
        var expected = new GnssPosition(DateTime.UtcNow, 52.0, 5.0, 0.0);
        // The zone 32 result is computed first, while both systems still carry their authority
        // codes.
        new SpatialReferenceServices(new TestDirectory(utm32), NullLogger.Instance).Transform(expected, GeographicCoordinateSystem.WGS84, utm32);
        // With both codes set to 0, the two systems no longer differ by code, yet each call below
        // is expected to use its own target.
        utm31.AuthorityCode = 0;
        utm32.AuthorityCode = 0;
        // Built after the code was cleared, this directory resolves only SRID 4326 and 0.
        var services = new SpatialReferenceServices(new TestDirectory(utm31), NullLogger.Instance);
        var first = new GnssPosition(DateTime.UtcNow, 52.0, 5.0, 0.0);
        var second = new GnssPosition(DateTime.UtcNow, 52.0, 5.0, 0.0);

        services.Transform(first, GeographicCoordinateSystem.WGS84, utm31);
        services.Transform(second, GeographicCoordinateSystem.WGS84, utm32);

        Assert.Equal(637294.366, first.X, 0.01);
        // Zone 32 has its central meridian at 9 E and zone 31 at 3 E, so 5 E gives quite different
        // eastings; matching the earlier result shows the zone 31 transform was not used again.
        Assert.Equal(expected.X, second.X, 0.01);
        Assert.Equal(expected.Y, second.Y, 0.01);
    }

    [Fact]
    public void SubscriptionWithEveryAtlasLevelReadsAsItsLabels()
    {
        var features = Devices.Hemisphere.SubscriptionFeatures.AtlasH10 | Devices.Hemisphere.SubscriptionFeatures.AtlasH30 | Devices.Hemisphere.SubscriptionFeatures.AtlasBasic;

        // The labels are expected in the order H10, H30, Basic, joined by a comma and a space.
        Assert.Equal("Atlas H10, Atlas H30, Atlas Basic", Devices.Hemisphere.SubscriptionFeaturesExtensions.ToFriendlyString(features));
    }

    /// <summary>
    /// Served for every GET / request: a header block, a blank line, two STR records and
    /// ENDSOURCETABLE, every line ending in CRLF.
    /// </summary>
    private static readonly byte[] SourceTable = Encoding.ASCII.GetBytes(
        "SOURCETABLE 200 OK\r\nServer: TestCaster\r\nContent-Type: text/plain\r\n\r\n" +
        "STR;MOUNT1;Boulder;RTCM 3.2;1004(1),1005(10);2;GPS+GLO;NET1;USA;40.00;-105.00;1;0;sNTRIP;none;B;N;9600;\r\n" +
        "STR;MOUNT2;Denver;RTCM 3.2;1077(1);2;GPS;NET1;USA;39.70;-104.90;0;0;sNTRIP;none;N;N;9600;\r\n" +
        "ENDSOURCETABLE\r\n");

    /// <summary>
    /// NMEA hhmmss.ss with a 24-hour clock and a .00 fraction; the date goes separately into the
    /// RMC.
    /// </summary>
    private static string Time(DateTime t) => t.ToString("HHmmss") + ".00";

    /// <summary>
    /// One receiver epoch: GGA and RMC share the time and latitude, followed by the same GSA and
    /// two GSV sentences naming eight satellites each time.
    /// </summary>
    private static string Epoch(DateTime t, string latitude) =>
        Nmea($"GPGGA,{Time(t)},{latitude},N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,") +
        Nmea($"GPRMC,{Time(t)},A,{latitude},N,01131.000,E,000.5,084.4,{t:ddMMyy},003.1,W") +
        Nmea("GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1") +
        Nmea("GPGSV,2,1,08,01,40,083,46,02,17,308,41,12,07,344,39,14,22,228,45") +
        Nmea("GPGSV,2,2,08,04,05,010,30,05,62,180,44,09,10,100,33,24,55,260,47");

    /// <summary>
    /// NMEA checksum: XOR of every character between $ and *, as two uppercase hex digits; body AB
    /// gives 0x41 ^ 0x42 = 0x03, so the sentence is $AB*03 plus CRLF.
    /// </summary>
    private static string Nmea(string body) =>
        $"${body}*{body.Aggregate(0, (checksum, c) => checksum ^ c):X2}\r\n";

    /// <summary>
    /// UBX frame: sync bytes, class, id, little-endian 16-bit length, payload, then two Fletcher
    /// checksum bytes. For class 05, id 01, length 2 and payload 06 8B, the sums run a = 05, 06,
    /// 08, 08, 0E, 99 and b = 05, 0B, 13, 1B, 29, C2, so the frame ends 99 C2.
    /// </summary>
    private static byte[] Ubx(byte messageClass, byte messageId, byte[] payload)
    {
        byte[] frame = [0xB5, 0x62, messageClass, messageId, (byte)payload.Length, (byte)(payload.Length >> 8), .. payload, 0, 0];
        byte a = 0, b = 0;
        // Starting at index 2 and stopping before the two checksum slots leaves the sync bytes and
        // checksum out; byte addition wraps at 256 as the checksum requires.
        for (var i = 2; i < frame.Length - 2; i++)
        {
            a += frame[i];
            b += a;
        }

        frame[^2] = a;
        frame[^1] = b;
        return frame;
    }

    /// <summary>
    /// Pads text with zero bytes to a field width; text longer than the width makes the array size
    /// negative, and that throws OverflowException.
    /// </summary>
    private static byte[] Padded(string text, int length) => [.. Encoding.ASCII.GetBytes(text), .. new byte[length - text.Length]];

    /// <summary>
    /// HTTP chunk: size in uppercase hex, CRLF, data, CRLF; ten bytes start with A and CRLF.
    /// </summary>
    private static byte[] Chunk(byte[] data) => [.. Encoding.ASCII.GetBytes($"{data.Length:X}\r\n"), .. data, .. "\r\n"u8.ToArray()];

    /// <summary>
    /// Passes each write to observe first and then to the wrapped responder, which must already be
    /// set.
    /// </summary>
    private static Func<byte[], byte[]?> Wrap(Func<byte[], byte[]?>? respond, Action<byte[]> observe) => w =>
    {
        observe(w);
        return respond!(w);
    };

    /// <summary>
    /// Polls every 20 ms and fails the test through Assert.True once 15 seconds pass without the
    /// condition holding.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Gives the averager the test's observable as the session's position stream; there is nothing
    /// to release on Dispose.
    /// </summary>
    private sealed class TestSession(IObservable<GnssPosition> fixes) : IGeoLocationSession
    {
        public IObservable<GnssPosition> PositionCaptured => fixes;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Resolves 4326 to WGS84 and the given system's own authority code to that system; every other
    /// SRID gives null.
    /// </summary>
    private sealed class TestDirectory(CoordinateSystem utm) : ISpatialReferenceDirectory
    {
        public ICoordinateSystemsCache LocalCache => null!;

        public Task<CoordinateSystem?> LookupCoordinateSystem(int srid, SpatialReferenceAuthority type = SpatialReferenceAuthority.Epsg) =>
            Task.FromResult<CoordinateSystem?>(srid == 4326 ? GeographicCoordinateSystem.WGS84 : srid == (int)utm.AuthorityCode ? utm : null);
    }
}
