/*
 * Carries a block of correction bytes raised by the NTRIP stream parser.
 */
using System;

namespace DorneBex.Gis.Ntrip
{
    public class RtcmDataAvailableEventArgs(byte[] data) : EventArgs
    {
        public byte[] Data { get; set; } = data;
    }
}
