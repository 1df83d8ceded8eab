/*
 * Derives the gateway's sensor values from three abstract readings (Weight, ChamberWeight and
 * Moisture) and from the coefficients and settings held by the EmulatedGatewayModule. Load-cell
 * voltages split a weight across cells in proportion to their coefficients. When slope-and-motion
 * is enabled, weights are first divided by a Q factor, which defaults to 1. The remaining values
 * are fixed defaults that a subclass can override.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    public abstract class GatewayDataProviderBase : IGatewayDataProvider
    {
        protected GatewayDataProviderBase(EmulatedGatewayModule gateway)
        {
            this.Gateway = gateway;
        }

        public abstract float Weight { get; }

        public abstract float ChamberWeight { get; }

        public abstract float Moisture { get; }

        public virtual bool IsRightActive => this.Gateway.IsRightActive;

        protected EmulatedGatewayModule Gateway { get; }
        /// <summary>
        /// With slope-and-motion disabled this is Weight. When it is enabled, this is Weight /
        /// PlotWeightQ, which still equals Weight while PlotWeightQ is 1.
        /// </summary>
        public virtual float UncompensatedWeight
        {
            get
            {
                if (!this.Gateway.SlopeAndMotionEnabled)
                {
                    return this.Weight;
                }

                return this.Weight / this.PlotWeightQ;
            }
        }

        public virtual float PlotWeightQ => 1f;
        /// <summary>
        /// Cells 1 and 2 share the uncompensated weight by coefficient ratio. For example, with
        /// coefficients 1 and 3 and a weight of 8, cell 1 gets 2 and cell 2 gets 6. A coefficient
        /// sum of zero yields a float infinity or NaN, not an exception.
        /// </summary>
        public virtual float LoadCell1Voltage => (this.UncompensatedWeight * this.Gateway.LoadCell1Coefficient) / (this.Gateway.LoadCell1Coefficient + this.Gateway.LoadCell2Coefficient);
        public virtual float LoadCell2Voltage => (this.UncompensatedWeight * this.Gateway.LoadCell2Coefficient) / (this.Gateway.LoadCell1Coefficient + this.Gateway.LoadCell2Coefficient);
        /// <summary>
        /// Cell 4 takes its share against the sum of the coefficients for cells 3 and 4.
        /// </summary>
        public virtual float LoadCell4Voltage => (this.UncompensatedWeight * this.Gateway.LoadCell4Coefficient) / (this.Gateway.LoadCell3Coefficient + this.Gateway.LoadCell4Coefficient);
        public virtual float UPWEOP => 0.0f;
        public virtual float CPWEOP => 0.0f;
        public virtual float AccelerometerEOP => 0.0f;
        public virtual float AccelerometerTemperature => 25.0f;
        public virtual float AccelerometerVoltage => this.PlotWeightQ * this.Gateway.SlopeAndMotion1GValue;
        /// <summary>
        /// A chamber weight of 2 and a compensated volume of 0.5 give (2 / 0.5) * 100000 = 400000.
        /// </summary>
        public virtual float TestWeight => (this.ChamberWeight / this.Gateway.CompensatedChamberVolume) * 100000f;

        public virtual float UncompensatedChamberWeight
        {
            get
            {
                if (!this.Gateway.SlopeAndMotionEnabled)
                {
                    return this.ChamberWeight;
                }
                return this.ChamberWeight / this.TestWeightQ;
            }
        }
        /// <summary>
        /// Uses GetChamberVolume and a scale of 100, so a weight of 2 and a volume of 0.5 give 400.
        /// </summary>
        public virtual float BulkDensity => (this.ChamberWeight / this.Gateway.GetChamberVolume()) * 100.0f;
        public virtual float CTWEOP => 0.0f;
        public virtual float UTWEOP => 0.0f;
        /// <summary>
        /// The whole uncompensated chamber weight goes to cell 3, scaled by the inverse of its
        /// coefficient.
        /// </summary>
        public virtual float LoadCell3Voltage => this.UncompensatedChamberWeight / this.Gateway.LoadCell3Coefficient;
        public virtual float TestWeightQ => 1f;
        public virtual float AbsoluteMoistureVoltage => 1.0f;
        public virtual float MoistureTemperature => 25.0f;
        public virtual float OscillatorFrequency => 0.0f;
        public virtual float OscillatorVoltage => 0.0f;

        /// <summary>
        /// Level sensors A and B read 2000 (no GrainGageType is an accumulator type); C reads 900
        /// only on Triple.
        /// </summary>
        public virtual int LevelAReading => 2000;
        public virtual int LevelBReading => 2000;
        public virtual int LevelCReading => this.Gateway.GrainGageType == GrainGageType.Triple ? 900 : 2000;

        public virtual float MoistureSupplyVoltage => 5.0f;
    }
}
