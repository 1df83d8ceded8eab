/*
 * Receives TPDO2 frames from one actuator node carrying up to eight digital-input readings and
 * stores each as a frequency property. ProcessReply filters frames by packet type, by sender and
 * by an index of at most 7, then queues them on an unbounded channel. The channel's handler first
 * offers each frame to PreviewDigitalInputCanData subscribers. Unless one marks it handled, it
 * decodes bytes 1–4 as a little-endian float into the property at the frame's index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public sealed class DigitalInputDataTpdoCommand : TpdoCommand
{
    private readonly IVCGModule _device;

    private readonly byte[] _sensorValueBuffer = new byte[4];

    private readonly DataChannel<CanData> _sensorDataChannel;

    private bool _isDisposed;

    public DigitalInputDataTpdoCommand(IVCGModule device, byte senderNodeId, ILoggerFactory loggerFactory)
        : base(CustomCommandsHelper.GetTpdo2CommandKey(senderNodeId, 0), device, senderNodeId, loggerFactory)
    {
        _device = device;

        // Inputs are numbered per actuator starting at 1: Actuator1NodeId gives 1, the next node
        // 2, and so on.
        int tpsbNumber = senderNodeId - VCG.Actuator1NodeId + 1;

        const int digitalInputReadingCount = 8;

        List<DeviceProperty<double>> digitalInputReadingList = new();
        // Creates eight properties whose list position equals the frame index they receive, 0 to
        // 7.
        for (int i = 0; i <= digitalInputReadingCount - 1; i++)
        {
            string digitalInputPropertyName = $"DigitalInput{tpsbNumber}.{i + 1}Reading";
            string digitalInputSourceName = string.Format(Resource.DigitalInputReadingDataSourceName, tpsbNumber, i);
            bool debugProperty = false;
            DeviceProperty<double> digitalInputReading = new(
                digitalInputPropertyName,
                digitalInputSourceName,
                null,
                debugProperty,
                formatter: new DecimalValueFormatter(4, 3),
                units: new DevicePropertyUnits(Unit.Hertz, Unit.Hertz, Unit.Hertz),
                defaultValue: 0);
            digitalInputReadingList.Add(digitalInputReading);
        }

        DigitalInputReadingProperties = digitalInputReadingList;

        _sensorDataChannel = DataChannel.CreateUnbounded<CanData>(ProcessDigitalInputReading);
    }

    public IReadOnlyList<DeviceProperty<double>> DigitalInputReadingProperties { get; }

    /// <summary>
    /// The flag makes a second Dispose call return early and lets ProcessReply ignore frames after
    /// disposal.
    /// </summary>
    public override void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        _sensorDataChannel.Dispose();
    }

    public event EventHandler<DigitalInputCanDataReceivedEventArgs> PreviewDigitalInputCanData;

    private async Task ProcessDigitalInputReading(CanData data, CancellationToken token)
    {
        // Allow handlers to consume this event.
        if (PreviewDigitalInputCanData != null)
        {
            DigitalInputCanDataReceivedEventArgs args = new(data);

            PreviewDigitalInputCanData?.Invoke(this, args);

            // A handler returned they processed this event; so it can be skipped.
            if (args.Handled)
            {
                return;
            }
        }

        // The four reading bytes are copied to offset 0 of a reused buffer so the converter can
        // read them from the start.
        new Span<byte>(data.Data).Slice(1, 4).CopyTo(_sensorValueBuffer);

        float analogReading = EndianAwareBitConverter.ToSingle(_sensorValueBuffer, 0, Endianness.LittleEndian);

        // data.Index is at most 7 because ProcessReply drops larger indexes, matching the eight
        // properties.
        await DigitalInputReadingProperties[data.Index].TrySetValueAsync(analogReading, true);
    }

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (_isDisposed)
        {
            return;
        }
        
        if (args.Data.PacketType != PacketType.Tpdo2)
        {
            return;
        }

        // Based on the CAN packet, this should always be equal because of the way this command class is constructed.
        if (args.Data.Sender != ReceiverNodeId)
        {
            return;
        }

        // Indexes above 7 have no reading property, so those frames are left unhandled.
        if (args.Data.Index > 7)
        {
            return;
        }
        
        // Handled async so multiple reading properties can be set concurrently.
        await _sensorDataChannel.Write(args.Data).ConfigureAwait(false);

        // The frame is marked handled once queued, before its reading is actually stored.
        args.Handled = true;
    }
}
