/*
 * Event arguments that carry the new and the previous NtripConnectionState, both fixed at
 * construction.
 */
using System;

namespace DorneBex.Gis.Ntrip
{
    public class NtripConnectionStateChangedEventArgs:System.EventArgs
    {
        public NtripConnectionStateChangedEventArgs(NtripConnectionState newState, NtripConnectionState oldState)
        {
            NewState = newState;
            OldState = oldState;
        }

        public NtripConnectionState NewState { get; }
        public NtripConnectionState OldState { get; }
    }
}
