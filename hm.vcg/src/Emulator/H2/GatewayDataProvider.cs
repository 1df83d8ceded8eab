/*
 * Supplies jittered gateway readings near 8 for weight, 10 for moisture and 2 for chamber weight;
 * every other value comes from GatewayDataProviderBase.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System;

    public class GatewayDataProvider : GatewayDataProviderBase
    {
        private readonly Random _random;

        public GatewayDataProvider(EmulatedGatewayModule gateway)
            : base(gateway)
        {
            this._random = new Random();
        }

        /// <summary>
        /// NextDouble lies in [0, 1), so chamber weight lies in [2, 2.05).
        /// </summary>
        public override float ChamberWeight => 2f + ((float)this._random.NextDouble() * 0.05f);
        public override float Moisture => 10f + ((float)this._random.NextDouble() * 0.1f);
        public override float Weight => 8f + ((float)this._random.NextDouble() * 0.1f);
    }
}
