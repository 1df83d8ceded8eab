namespace ELBELIA.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// Implements a structure for Iso11783 Can Frames
    /// </summary>
    public class IsoCanFrame : CanFrame
    {
        /// <summary>
        /// The broadcast all address
        /// </summary>
        public const int BroadcastAllAddress = 0xFF;

        /// <summary>
        /// The PDU data page, bit 1
        /// </summary>
        private const int DATA_PAGE_ID1 = 3;

        /// <summary>
        /// The ID data page, bit 1
        /// </summary>
        private const int ID1_DATA_PAGE_MASK = 0x08;

        /// <summary>
        /// The Message pdu format mask
        /// </summary>
        private const int ID1_PDU_FORMAT_MASK = 0x07;

        /// <summary>
        /// The ID message priority
        /// </summary>
        private const int ID1_PRIORITY_MASK = 0xE0;

        /// <summary>
        /// The ID reserved, bit 1
        /// </summary>
        private const int ID1_RESERVED_MASK = 0x10;

        /// <summary>
        /// The Pdu specific format start in ID2
        /// </summary>
        private const int ID2_PDU_FORMAT_MASK = 0xF8;

        /// <summary>
        /// The Pdu specific portion of ID2
        /// </summary>
        private const int ID2_PDU_SPECIFIC_MASK = 0x07;

        /// <summary>
        /// The Pdu specific portion of ID3
        /// </summary>
        private const int ID3_PDU_SPECIFIC_MASK = 0xF8;

        /// <summary>
        /// The device source address portion of ID3 
        /// </summary>
        private const int ID3_SRC_ADDRESS_MASK = 0x07;

        /// <summary>
        /// The device source address portion of ID4 
        /// </summary>
        private const int ID4_SRC_ADDRESS_MASK = 0xF8;

        /// <summary>
        /// The broadcast iso11783 pdu format for data transfer over Iso11783 TP
        /// </summary>
        public const int ISO11783_TP_DT = 0xEB;
        
        /// <summary>
        /// The Multi packet transport protocol packet data 1. Used to
        /// abort the packets transmitted. The device receiving
        /// these frames will abort the session if this is received.
        /// </summary>
        public const int MultiPacketAbort = 0xFF;

        /// <summary>
        /// The Multi packet transport protocol packet data 1 position for
        /// bytes to receive
        /// </summary>
        public const int MultiPacketBytesToReceivePos = 1;

        /// <summary>
        /// This frame is sent when the receiving device is ready to read new data. The
        /// receiving device sends this message in response to a
        /// <see cref="IsoCanFrame.MultiPacketRequestToSend" />.
        /// </summary>
        public const int MultiPacketClearToSend = 0x11;

        /// <summary>
        /// The Multi packet transport protocol packet data 1 acknowledging
        /// the end of a message.
        /// </summary>
        public const int MultiPacketEndOfMessageAcknowledge = 0x13;

        /// <summary>
        /// The Multi packet transport protocol packet data 1 position for
        /// packets to receive
        /// </summary>
        public const int MultiPacketPacketsToReceivePos = 3;

        /// <summary>
        /// This frame is sent when the device wants to start transmitting. The
        /// receiving device will respond with a <see cref="IsoCanFrame.MultiPacketClearToSend" />
        /// </summary>
        public const int MultiPacketRequestToSend = 0x10;

        /// <summary>
        /// The pdu format for for data transfer over Iso11783 TP
        /// </summary>
        public const int MultiPacketTransportProtocolPDU = 0xEC;

        /// <summary>
        /// The ID1 start of the PDU format
        /// </summary>
        private const int PDU_FORMAT_ID1 = 5;

        /// <summary>
        /// The ID2 start of the PDU format
        /// </summary>
        private const int PDU_FORMAT_ID2 = 3;

        /// <summary>
        /// The ID2 start of pdu specific
        /// </summary>
        private const int PDU_SPECIFIC_ID2 = 5;

        /// <summary>
        /// The ID3 start of pdu specific
        /// </summary>
        private const int PDU_SPECIFIC_ID3 = 3;

        /// <summary>
        /// The PGN1 from ISO 11783 Part 7 Table 1
        /// </summary>
        public const int PGN1 = 0xFE;

        /// <summary>
        /// The priority ID1 start of priority 
        /// </summary>
        private const int PRIORITY_ID1 = 5;

        /// <summary>
        /// The proprietary A pdu format
        /// </summary>
        public const int PROP_A_PDU_FORMAT = 0xEF;

        /// <summary>
        /// The ID1 start of the reserved portion of the iso11783 identifier
        /// </summary>
        public const int RESERVED_ID1 = 4;

        /// <summary>
        /// The ID3 start of the source address
        /// </summary>
        private const int SRC_ADDRESS_ID3 = 5;

        /// <summary>
        /// The ID4 start of the source address
        /// </summary>
        private const int SRC_ADDRESS_ID4 = 3;

        /// <summary>
        /// Data storage for <see cref="Identifier"/>
        /// </summary>
        private Iso11783ID? _id;

        /// <summary>
        /// Initializes the default CAN frame
        /// </summary>
        /// <param name="rawPacket">The raw packet.</param>
        public IsoCanFrame(byte[] rawPacket)
            : base(rawPacket)
        {
        }

        /// <summary>
        /// Gets the type of the packet
        /// 
        /// </summary>
        /// <value>
        /// The type of the packet.
        /// </value>
        public override PacketType PacketType
        {
            get
            {
                // The packet type comes only from the PDU format in the identifier. Proprietary A
                // frames are single frames and 0xEB frames carry multi-packet data.
                if (this.Identifier.PduFormat == PROP_A_PDU_FORMAT)
                {
                    return PacketType.Single;
                }
                
                if (this.Identifier.PduFormat == ISO11783_TP_DT)
                {
                    return PacketType.MultiPacketData;
                }
                // Transport protocol control frames (0xEC) keep their kind in the first data byte.
                // An unlisted control byte falls through to Unknown.
                if (this.Identifier.PduFormat == MultiPacketTransportProtocolPDU)
                {
                    switch (this.Data[0])
                    {
                        case IsoCanFrame.MultiPacketAbort: return PacketType.AbortTransmission;
                        case IsoCanFrame.MultiPacketClearToSend: return PacketType.ClearToSend;
                        case IsoCanFrame.MultiPacketEndOfMessageAcknowledge: return PacketType.EndOfMessage;
                        case IsoCanFrame.MultiPacketRequestToSend: return PacketType.RequestToSend;
                        default: break;
                    }
                }
                return PacketType.Unknown;
            }
        }

        /// <summary>
        /// The receiver who will receive the packet (if unknown will be zero)
        /// </summary>
        /// <value>
        /// The receiver.
        /// </value>
        public override byte Receiver
        {
            get
            {
                return this.Identifier.PduSpec;
            }
        }

        /// <summary>
        /// The sender (if unknown will be zero)
        /// </summary>
        /// <value>
        /// The sender.
        /// </value>
        public override byte Sender
        {
            get
            {
                return this.Identifier.SrcAddr;
            }
        }

        /// <summary>
        /// Gets the identifier if the frame is a valid frame otherwise all zeros
        /// </summary>
        private Iso11783ID Identifier
        {
            get
            {
                // RawPacket[0] is the 30 delimiter and bytes 1 to 4 hold the identifier, so at
                // least five bytes are needed. Shorter packets give an all-zero identifier, which
                // is not cached.
                if (this.RawPacket.Length > 4)
                {
                    // The decoded identifier is cached on first use, so later reads do not parse
                    // RawPacket again.
                    return this._id ?? (this._id = new Iso11783ID
                    {
                        Priority = (byte)(this.RawPacket[1] >> PRIORITY_ID1),
                        Reserved = (byte)((this.RawPacket[1] & ID1_RESERVED_MASK) >> RESERVED_ID1),
                        DataPage = (byte)((this.RawPacket[1] & ID1_DATA_PAGE_MASK) >> DATA_PAGE_ID1),
                        PduFormat = (byte)((this.RawPacket[1] << PDU_FORMAT_ID1)
                                            | (this.RawPacket[2] >> PDU_FORMAT_ID2)),
                        PduSpec = (byte)((this.RawPacket[2] << PDU_SPECIFIC_ID2)
                                            | (this.RawPacket[3] >> PDU_SPECIFIC_ID3)),
                        SrcAddr = (byte)((this.RawPacket[3] << SRC_ADDRESS_ID3)
                                            | (this.RawPacket[4] >> SRC_ADDRESS_ID4))
                    }).Value;
                }
                else
                {
                    return new Iso11783ID();
                }
            }
        }

        /// <summary>
        /// Creates a data frame with the specified PDU Format - will escape the byte data
        /// </summary>
        /// <param name="pduFormat">The PDU format.</param>
        /// <param name="receiverAddress">The receiver address.</param>
        /// <param name="dataBytes">The data bytes.</param>
        /// <returns></returns>
        public static CanFrame Create(byte pduFormat, byte receiverAddress, params byte[] dataBytes)
        {
            return Create(pduFormat, receiverAddress, 0, dataBytes);
        }

        /// <summary>
        /// Creates the data frames according to the specified data packet and receiver
        ///   The source should be set within the packet itself.
        /// </summary>
        /// <param name="data">The data to build the packets for.</param>
        /// <returns>Returns data frames to transmit the data</returns>
        public static CanFrame[] CreateIsoDataFrames(CanData data)
        {
            // Priority 6, data page 0 and reserved 0 are fixed. Sender and receiver come from the
            // data, and the PDU format depends on the payload size below.
            Iso11783ID id = new Iso11783ID
                               {
                                   SrcAddr = data.Sender,
                                   DataPage = 0,
                                   Reserved = 0,
                                   PduSpec = data.Receiver,
                                   Priority = 6,
                               };
            bool isSingleData;
            // Six payload bytes plus the command id and sequence number fill the eight data bytes
            // of one frame. Anything longer goes out as transport protocol data frames.
            if (data.Data == null || data.Data.Length <= 6)
            {
                id.PduFormat = IsoCanFrame.PROP_A_PDU_FORMAT;
                isSingleData = true;
            }
            else
            {
                id.PduFormat = IsoCanFrame.ISO11783_TP_DT;
                isSingleData = false;
            }

            byte[] iso11783Id = id.ToByteArray();

            List<byte> packet = new List<byte> { 30 };

            packet.AddRange(iso11783Id);

            packet.Add(128);  // 128 extended identifier bit
            // The position of the count byte is recorded here because escaping can add bytes after
            // it. The count byte is later overwritten by index, not by its offset from the end.
            int packetReceiveDataCountPos = packet.Count;

            // The count is the number of unescaped data bytes: 2 for command and sequence with no
            // payload, 2 + n for up to six bytes, and 8 for a full multi-packet frame.
            if (data.Data == null || data.Data.Length == 0)
            {
                packet.Add(2);
            }
            else if (data.Data.Length > 6)
            {
                packet.Add(8);
            }
            else
            {
                packet.Add((byte)(2 + data.Data.Length));
            }

            if (isSingleData)
            {
                packet.AddRange(CanFrame.EscapeDataByte(data.CommandId));
                packet.AddRange(CanFrame.EscapeDataByte(data.SequenceNumber));
                byte dataLength = 8;
                // Unused slots are padded with 0xFF, and each pad lowers the count. For three
                // payload bytes the count ends at 5, the same value already written at 390.
                for (int i = 0; i < 6; i++)
                {
                    if (data.Data != null && i < data.Data.Length)
                    {
                        packet.AddRange(CanFrame.EscapeDataByte(data.Data[i]));
                    }
                    else
                    {
                        packet.Add(0xFF);
                        dataLength--;
                    }
                }

                if (dataLength > 0)
                {
                    packet[packetReceiveDataCountPos] = dataLength;
                }

                // The CRC covers everything written so far, including the leading 30 delimiter.
                // The trailing 30 closes the frame.
                packet.AddRange(CanFrame.GenerateCrc(packet));
                packet.Add(30);
                return new CanFrame[] { new IsoCanFrame(packet.ToArray()) };
            }

            // Every packet starts with a packet number, leaving seven data slots. The command id
            // and sequence number take two of the first packet's seven. For 10 payload bytes,
            // dataSize is 12, giving 2 packets: the first carries 5 payload bytes and the second
            // carries 5 plus 2 pads.
            int dataSize = 2 + data.Data.Length;
            int fullPackets = dataSize / 7;
            int remainingBytes = dataSize % 7;
            if (remainingBytes > 0)
            {
                fullPackets++;
            }

            var j = 0;
            CanFrame[] result = new CanFrame[fullPackets];
            for (var i = 0; i < fullPackets; i++)
            {
                byte dataLength = 8;
                // Each packet starts from a copy of the shared header, so its own count byte can
                // be patched without touching the others.
                List<byte> packetData = new List<byte>(packet.ToArray());
                var count = 0;
                // Packet numbers start at 1, and the cast wraps after 255 packets.
                IEnumerable<byte> packetNumber = CanFrame.EscapeDataByte((byte)(i + 1));
                packetData.AddRange(packetNumber);
                count++;
                if (i == 0)
                {
                    packetData.AddRange(CanFrame.EscapeDataByte(data.CommandId));
                    count++;
                    packetData.AddRange(CanFrame.EscapeDataByte(data.SequenceNumber));
                    count++;
                }

                // j is not reset per packet, so the payload continues where the previous packet
                // stopped. Once the payload is used up, the remaining slots become 0xFF pads.
                int bytesLeft = 8 - count;
                for (var k = 0; k < bytesLeft; k++)
                {
                    if (j < data.Data.Length)
                    {
                        packetData.AddRange(CanFrame.EscapeDataByte(data.Data[j]));
                    }
                    else
                    {
                        dataLength--;
                        packetData.Add(0xFF);
                    }

                    j++;
                }

                // dataLength counts the packet number too. The last packet of the 10-byte example
                // gets 6: packet number plus 5 payload bytes.
                if (dataLength > 0)
                {
                    packetData[packetReceiveDataCountPos] = dataLength;
                }

                packetData.AddRange(CanFrame.GenerateCrc(packetData));
                packetData.Add(30);

                result[i] = new IsoCanFrame(packetData.ToArray());
            }

            return result;
        }

        /// <summary>
        /// Creates the iso Id frame.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <returns>Returns a byte array for sending a PDU without the receiver address</returns>
        public static byte[] IdentifierToByteArray(Iso11783ID identifier)
        {
            // The 29 bits are packed from the top: 3 priority bits, reserved, data page, then 8
            // bits each of PDU format, PDU specific and source address, leaving the low 3 bits of
            // the last byte zero. Each field straddles a byte boundary, so it is split with
            // opposing shifts.
            byte[] rv = new byte[4];
            // Example: priority 6, PDU format 0xEF, PDU specific 16 and source 0 give C7 78 80 00.
            // The Identifier getter reverses this to 0xEF, 16 and 0.
            rv[0] = (byte)((identifier.Priority << PRIORITY_ID1) 
                           | (identifier.Reserved << RESERVED_ID1) 
                           | (identifier.DataPage << DATA_PAGE_ID1) 
                           | (identifier.PduFormat >> PDU_FORMAT_ID1));
            // The byte cast drops the PDU format bits already placed in rv[0], leaving its low
            // five bits.
            rv[1] = (byte)((identifier.PduFormat << PDU_FORMAT_ID2) | (identifier.PduSpec >> PDU_SPECIFIC_ID2));
            rv[2] = (byte)((identifier.PduSpec << PDU_SPECIFIC_ID3) | (identifier.SrcAddr >> SRC_ADDRESS_ID3));
            rv[3] = (byte)(identifier.SrcAddr << SRC_ADDRESS_ID4);
            return rv;
        }

        /// <summary>
        /// Creates the specified pdu format.
        /// </summary>
        /// <param name="pduFormat">The pdu format.</param>
        /// <param name="receiverAddress">The receiver address.</param>
        /// <param name="source">The source.</param>
        /// <param name="dataBytes">The data bytes.</param>
        /// <returns></returns>
        internal static CanFrame Create(byte pduFormat, byte receiverAddress, byte source, byte[] dataBytes)
        {
            Iso11783ID id = new Iso11783ID
                                {
                                    SrcAddr = source, 
                                    DataPage = 0, 
                                    Reserved = 0, 
                                    PduSpec = receiverAddress, 
                                    Priority = 6, 
                                    PduFormat = pduFormat
                                };
            byte[] iso11783Id = id.ToByteArray();

            // The layout matches CreateIsoDataFrames: delimiter 30, four identifier bytes, the
            // extended identifier flag, then a count.
            List<byte> packet = new List<byte> { 30 };
            packet.AddRange(iso11783Id);

            packet.Add(128);  // 128 extended identifier bit
            // The count is always 8, and unused slots are padded with 0xFF below. Data bytes
            // beyond the eighth are ignored.
            packet.Add(0x08);

            for (int i = 0; i < 8; i++)
            {
                if (dataBytes != null && i < dataBytes.Length)
                {
                    packet.AddRange(CanFrame.EscapeDataByte(dataBytes[i]));
                }
                else
                {
                    packet.Add(0xFF);
                }
            }

            packet.AddRange(CanFrame.GenerateCrc(packet));
            packet.Add(30);
            return new IsoCanFrame(packet.ToArray());
        }

        /// <summary>
        /// Converts the identifier into CAN data.
        /// </summary>
        /// <returns></returns>
        public override CanData ToCanData()
        {
            // The first two data bytes are read as the command id and sequence number, and only
            // the rest becomes payload. With fewer than two data bytes there is nothing to convert
            // and null is returned.
            if (this.Data != null && this.Data.Length > 2)
            {
                // The timestamp is moved back by Elapsed, so it marks when the frame arrived
                // rather than when it was converted.
                return new CanData(this.Data[0], this.Data[1], this.Sender, this.Receiver, this.Data.SubArray(2, this.Data.Length - 2))
                           {
                               Timestamp = DateTime.Now - this.Elapsed
                           };
            }

            if (this.Data != null && this.Data.Length > 1)
            {
                return new CanData(this.Data[0], this.Data[1], this.Sender, this.Receiver, null)
                           {
                               Timestamp = DateTime.Now - this.Elapsed
                           };
            }

            return null;
        }

#pragma warning disable SA1034 // Nested Types Must Not Appear In Fonbidden Locations
        /// <summary>
        /// Identifier for the 29 bit CAN Id according to ISO11783
        /// </summary>
        public struct Iso11783ID
        {
            /// <summary>
            /// bit 1 of data 1
            /// </summary>
            public byte DataPage;

            /// <summary>
            /// bits 4 and 5 of data 1 and 2
            /// </summary>
            public byte PduFormat;

            /// <summary>
            /// bits 6, 7, 8 of data 2; 1, 2, 3 of data 3
            /// </summary>
            public byte PduSpec;

            /// <summary>
            /// The priority.
            /// </summary>
            public byte Priority;

            /// <summary>
            /// bit 2 of data 1
            /// </summary>
            public byte Reserved;

            /// <summary>
            /// bits 4, 5, 6 of data 3; 7, 8 of data 4
            /// </summary>
            public byte SrcAddr;

            /// <summary>
            /// Returns the identifier as a byte array
            /// </summary>
            /// <returns>Returns a byte array of the identifier</returns>
            public byte[] ToByteArray()
            {
                // The packing is shared with IdentifierToByteArray so that both paths give the
                // same byte layout.
                return IsoCanFrame.IdentifierToByteArray(this);
            }
        }
#pragma warning restore SA1034 // Nested Types Must Not Appear In Fonbidden Locations
    }
}
