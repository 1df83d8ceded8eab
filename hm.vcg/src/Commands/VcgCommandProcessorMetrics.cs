/*
 * Records VCG command telemetry on the shared VcgMetrics meter: counters of sent, cyclical and
 * failed commands, and a histogram of processing time. Each method adds one measurement tagged
 * with the command name, and returns early when nothing listens to that instrument.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace ELBELIA.Devices.VCG.Commands
{
    internal sealed class VcgCommandProcessorMetrics
    {
        /// <summary>
        /// Static, so all instances record into the same four instruments on the shared meter.
        /// </summary>
        private static readonly Histogram<double> CommandProcessDuration = VcgMetrics.Meter.CreateHistogram<double>("vcg.command.process.duration", "ms", "The time taken to process a VCG command");
        private static readonly Counter<long> CommandsFailed = VcgMetrics.Meter.CreateCounter<long>("vcg.commands.failed", "{commands}", "The number of VCG commands that failed");
        private static readonly Counter<long> CommandsSent = VcgMetrics.Meter.CreateCounter<long>("vcg.commands.sent", "{commands}", "The number of VCG commands sent");
        private static readonly Counter<long> CyclicalCommandsSent = VcgMetrics.Meter.CreateCounter<long>("vcg.commands.sent.cyclical", "{commands}", "The number of cyclical VCG commands sent");

        public void RecordSend(string commandName)
        {
            // Enabled stays false while no listener subscribes, so this check skips building the
            // TagList when nothing would be recorded.
            if (!CommandsSent.Enabled)
                return;

            TagList tags = new() { { "command", commandName } };
            CommandsSent.Add(1, tags);
        }

        public void RecordCyclicalSend(string commandName)
        {
            if (!CyclicalCommandsSent.Enabled)
                return;

            TagList tags = new() { { "command", commandName } };
            CyclicalCommandsSent.Add(1, tags);
        }

        public void RecordFailed(string commandName)
        {
            if (!CommandsFailed.Enabled)
                return;

            TagList tags = new() { { "command", commandName } };
            CommandsFailed.Add(1, tags);
        }

        public void RecordCommandProcessDuration(string commandName, PacketType packetType, double milliseconds)
        {
            if (!CommandProcessDuration.Enabled)
                return;

            // The packet type is tagged as well, so durations for one command can be split by
            // packet type; milliseconds is recorded as given.
            TagList tags = new() { { "command", commandName }, { "type", packetType } };
            CommandProcessDuration.Record(milliseconds, tags);
        }
    }
}
