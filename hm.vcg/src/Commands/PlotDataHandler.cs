/*
 * Base classes for handlers of TPDO2 plot frames. ProcessReply drops frames that repeat the last
 * one or are blank, then calls the subclass's Parse. If the data changed but the sync value that
 * Parse sets did not, it logs a warning. The generic subclass binds a device, exposes that
 * device's plot data command, and finds which observer a frame belongs to, checking this against
 * the device's state. Reset clears the remembered frame and sync value, so the next frame is
 * processed even if it repeats the last one.
 */
using System;
using System.Linq;


using DorneBex.Core;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public abstract class PlotDataHandler
    {
        public abstract GrainGageDataType DataType { get; }
        public abstract bool Required { get; }

        protected abstract void Parse(CanData data);

        protected PlotDataHandler(VCG.Tpdo2 command, ILogger<PlotDataHandler> logger)
        {
            // The class name without "Handler", so PlotBulkDensityHandler gives PlotBulkDensity;
            // it is used in the warning log.
            Name = GetType().Name.Replace("Handler", string.Empty);
            Command = command;
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public VCG.Tpdo2 Command { get; }
        public string Name { get; }
        public int SyncValue { get; protected set; }
        protected long LastReceived { get; private set; }
        protected ILogger Logger { get; }

        public void ProcessReply(CanData data)
        {
            // Convert raw data into byte list padded to 8 bytes
            var bytes = data.Data.ToList();
            // Padding lets an 8-byte read be taken from shorter frames; a 6-byte frame gets two
            // zero bytes at the end.
            while (bytes.Count < 8)
                bytes.Add(0);

            // Parse raw data as 64-bit integer for comparison
            var plotNumber = EndianAwareBitConverter.ToInt64(bytes.ToArray(), 0, Endianness.BigEndian);

            // Ignore blank PDO's
            if (plotNumber == LastReceived || (plotNumber & 0xFFFFFF) == 0)
                return;

            // Captured before Parse so the comparison afterwards shows whether Parse moved the
            // sync value.
            var currentSyncValue = SyncValue;

            // Parse data
            Parse(data);

            // Warn if sync not changed but raw data is different
            if (currentSyncValue == SyncValue)
                Logger.LogWarning("{0}'s sync value did not change from {1:X2} but the data changed to [{2}] from [{3}]", Name, currentSyncValue, BitConverter.ToString(data.Data), BitConverter.ToString(EndianAwareBitConverter.GetBytes(LastReceived, Endianness.BigEndian)));

            // Record plot number
            LastReceived = plotNumber;
        }

        /// <summary>
        /// Zeroing LastReceived means the next non-blank frame always passes the duplicate check.
        /// </summary>
        protected internal void Reset()
        {
            SyncValue = 0;
            LastReceived = 0;
        }
    }

    public abstract class PlotDataHandler<T> : PlotDataHandler where T : VCGDevice
    {
        protected PlotDataHandler(VCG.Tpdo2 command, T h2, ILogger<PlotDataHandler<T>> logger)
            : base(command, logger)
        {
            H2 = h2 ?? throw new ArgumentNullException(nameof(h2));
        }

        public T H2 { get; }

        public Tpdo2Command Tpdo2 => H2.VcgCommands.H2PlotData;

        public int GetObserver(CanData data)
        {
            // Bit 7 of byte 0 set means observer 2, clear means observer 1.
            var observer = data.Data[0].IsBitSet(7) ? 2 : 1;
            var currentObserver = H2.VcgCommands.H2StateInfo.IsRightActive ? 2 : 1;
            // This check only warns when the state says right is active but the frame says
            // observer 1; the opposite mismatch is left to the CurrentObserver check below.
            if (H2.VcgCommands.H2StateInfo.IsRightActive && observer != 2)
                Logger.LogWarning("Data indicated to be for observer {0} but the TPDO1 state info states it should be for observer {1}", observer, currentObserver);
            if (H2.CurrentObserver != observer)
                Logger.LogWarning("The current observer {0} does not match the reported observer {1}", H2.CurrentObserver, observer);
            return observer;
        }
    }
}
