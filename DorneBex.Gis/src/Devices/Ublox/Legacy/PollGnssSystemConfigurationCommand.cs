using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.Gis.Devices.Ublox.Legacy
{
    ///-----------------------------------------------------------------------------------
    /// <summary>
    /// This class sends the POLL UBX-CFG-GNSS command and parses the response
    /// </summary>
    /// 
    /// <remarks>
    /// This command polls the current GNNS Config. This command has an Acknowledgment/No-Ack,
    /// but does not repeat the Command Bytes and instead simply re-uses the UBX-CFG-GNSS class/id.
    /// </remarks>
    ///-----------------------------------------------------------------------------------
    public class PollGnssSystemConfigurationCommand : ConfigureUbloxCommand
    {

        /// <summary>
        /// Creates a new instance of the PollGnssSystemConfigurationCommand class
        /// </summary>
        public PollGnssSystemConfigurationCommand(ILogger<PollGnssSystemConfigurationCommand> logger)
            : base(0x3E, Array.Empty<byte>(), logger, "POLL-GNSS")
        {
            // The reply reuses the UBX-CFG-GNSS class and id instead of echoing the command bytes,
            // so it is matched that way.
            CommandAcknowledgementReplyType = UbloxCommand.UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }   // PollGnssSystemConfigurationCommand
             
        /// <summary>
        /// stores the GNSS parameters
        /// </summary>
        public ICollection<GnssSystemConfigBlock> ConfigBlocks
        {
            // Null until a valid payload has been parsed.
            get;
            private set;
        }

        /// <summary>
        /// geter/seter for the message version byte
        /// </summary>
        public byte? MessageVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// geter/seter for the number of configuration blocks
        /// </summary>
        public byte? NumberOfConfigurationBlocks
        {
            get;
            private set;
        }

        /// <summary>
        /// geter/seter for the number of tracking channels available
        /// </summary>
        public byte? NumberOfTrackingChannelsAvailable
        {
            get;
            private set;
        }

        /// <summary>
        /// geter/seter for the number of tracking channels to use
        /// </summary>
        public byte? NumberOfTrackingChannelsToUse
        {
            get;
            private set;
        }

        #region overrides

        /// <summary>
        /// Handles the response payload
        /// </summary>
        /// <param name="receivedPayload">The payload returned form the receiver</param>
        protected override bool OnPayloadReceived(List<byte> receivedPayload)
        {
            // The first four bytes form the header; anything shorter is rejected and leaves all
            // properties unset.
            if (receivedPayload == null ||
                receivedPayload.Count < 4)
            {
                return false;
            }

            // Header layout is version, channels available, channels to use, then block count.
            MessageVersion = receivedPayload[0];
            NumberOfTrackingChannelsAvailable = receivedPayload[1];
            NumberOfTrackingChannelsToUse = receivedPayload[2];
            NumberOfConfigurationBlocks = receivedPayload[3];

            var gnssConfigBlocks = new List<GnssSystemConfigBlock>();
            // Each block takes 8 bytes after the 4-byte header; block 2, for example, starts at
            // byte 4 + 16 = 20.
            for (int i = 0; i < NumberOfConfigurationBlocks; ++i)
            {
                // Reads block bytes 0, 1, 2, 4 and 6 as id, reserved channels, max channels,
                // enable flag and mask; bytes 3, 5 and 7 are skipped.
                var block = new GnssSystemConfigBlock(
                    receivedPayload[4 + (8 * i)],
                    receivedPayload[5 + (8 * i)],
                    receivedPayload[6 + (8 * i)],
                    receivedPayload[8 + (8 * i)] > 0 ? true : false,
                    receivedPayload[10 + (8 * i)]);                

                Logger.LogDebug("GNSS system: {GnssId} Max Ch: {MaxChannels} Min Ch : {MinChannels} enabled: {Enabled} mask: {Mask}",
                    block.GnssId, block.MaxTrackingChannels, block.ReservedTrackingChannels, block.Enable, block.SigCfgMask);

                // The length is not checked against the block count, so a short payload throws
                // ArgumentOutOfRangeException here.
                gnssConfigBlocks.Add(block);
            }
            // Assigned only after every block parses, so a failure part way through never leaves a
            // partial list.
            ConfigBlocks = gnssConfigBlocks;
            return true;
        }   // OnPayloadReceived
        #endregion overrides

    }   // PollGnssSystemConfigurationCommand
}
