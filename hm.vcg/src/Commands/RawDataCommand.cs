/*
 * Requests a raw analog reading from node 0x30 and decodes the reply into RawDspData. The request
 * uses command id 0x7E and ends with the byte 0x07. A reply is accepted only when its command id,
 * ignoring bit 7, is 0x7E, it is at least 26 bytes long and byte 25 is 0x07. Ten 16-bit
 * little-endian readings fill bytes 0-19 and five single bytes fill bytes 20-24. The decoded reply
 * is stored in RawData before the command completes.
 */
using DorneBex.Core;

using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG.Commands
{
    public class RawDataCommand : H2VCGCommand<VCGDevice>
    {
        private const byte GetAnalogReading = 0x7E;

        public RawDataCommand(VCGDevice h2, ILoggerFactory loggerFactory)
            : base(H2VCGCommandKeys.RawData, h2, loggerFactory)
        {
            ReceiverNodeId = 0x30;
            Timeout = 3000;
        }

        public override bool IsHandler => true;

        public RawDspData RawData { get; private set; }

        public override CanData SendData => new CanData(GetAnalogReading, 0x30, 0x00, 0x00, 0x07);

        protected override CanCommandType Type => CanCommandType.Normal;

        public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            if (args.Handled) return default;
            // Masking with 0x7f drops bit 7, so both 0x7E and 0xFE match.
            if ((args.Data.CommandId & 0x7f) != GetAnalogReading) return default;

            var data = args.Data;

            // The length check must come before reading index 25; shorter replies are left
            // untouched for other handlers.
            if (data.Data.Length < 26) return default;
            // Byte 25 must equal 0x07, the same value as the request's last byte, which tells a
            // raw data reply apart from other frames with the same command id.
            if (data.Data[25] != 0x07) return default;

            var response = data.Data;
            // Each pair is unsigned little-endian, so bytes 0x10 0x27 give Lc1 = 10000.
            var rawData = new RawDspData
            {
                Lc1 = EndianAwareBitConverter.ToUInt16(response, 0, Endianness.LittleEndian),
                Lc2 = EndianAwareBitConverter.ToUInt16(response, 2, Endianness.LittleEndian),
                Lc3 = EndianAwareBitConverter.ToUInt16(response, 4, Endianness.LittleEndian),
                Lc4 = EndianAwareBitConverter.ToUInt16(response, 6, Endianness.LittleEndian),
                AccX = EndianAwareBitConverter.ToUInt16(response, 8, Endianness.LittleEndian),
                AccY = EndianAwareBitConverter.ToUInt16(response, 10, Endianness.LittleEndian),
                AccZ = EndianAwareBitConverter.ToUInt16(response, 12, Endianness.LittleEndian),
                CorX = EndianAwareBitConverter.ToUInt16(response, 14, Endianness.LittleEndian),
                CorY = EndianAwareBitConverter.ToUInt16(response, 16, Endianness.LittleEndian),
                CorZ = EndianAwareBitConverter.ToUInt16(response, 18, Endianness.LittleEndian),
                Ax12D = response[20],
                Ncpw = response[21],
                Nctw = response[22],
                Nupw = response[23],
                Nutw = response[24]
            };

            RawData = rawData;
            // The reply is marked handled, so the remote enter handler, which shares the id, does
            // not take it as a press.
            args.Handled = true;
            return CompleteCommand(false);
        }
    }
}
