/*
 * Builds the emulated device from a DSP module, a gateway module and a CCI module, registers all
 * three with the base emulator, and keeps the gateway for direct access. The DSP module is created
 * first because the gateway constructor takes it. After the base Open finishes, a gateway whose
 * type is still Unknown is switched to Classic.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System.Linq;
    using System.Threading.Tasks;

    using DorneBex.Core.Timers;

    using Microsoft.Extensions.Logging;

    public class H2GrainGageEmulator : Emulator
    {
        public H2GrainGageEmulator(
            string storagePath,
            ITimerProvider timerProvider,
            ILoggerFactory loggerFactory)
            : base(
                storagePath,
                loggerFactory)
        {
            var dspModule = new EmulatedDspModule(this, timerProvider, loggerFactory);
            var gateway = new EmulatedGatewayModule(this, dspModule, timerProvider, loggerFactory);
            var cci = new EmulatedCciModule(this, timerProvider, loggerFactory);

            this.RegisterModule(dspModule);
            this.RegisterModule(gateway);
            this.RegisterModule(cci);

            this.Gateway = gateway;
        }

        public EmulatedGatewayModule Gateway { get; }

        public H2EmulatorHint Hint { get; set; }

        public override async Task Open()
        {
            await base.Open();
            // Looks the gateway up among the registered modules rather than through the Gateway
            // property. If no gateway is found, the type check is skipped.
            EmulatedGatewayModule gateway = this.Modules.OfType<EmulatedGatewayModule>().FirstOrDefault();
            if (gateway != null && gateway.GrainGageType == GrainGageType.Unknown)
            {
                gateway.GrainGageType = GrainGageType.Classic;
            }
        }
    }
}
