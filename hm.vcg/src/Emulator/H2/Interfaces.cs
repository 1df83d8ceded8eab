using System.Reactive;
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    /// <summary>
    /// Gives access to the controllers of an emulated actuator module as one array.
    /// </summary>
    public interface IBaseEmulatedActuatorModule
    {
        /// <summary>
        /// The property has no setter, but it returns an array, so a caller holding it can still
        /// replace its elements.
        /// </summary>
        ActuatorController[] Actuators { get; }
    }
    /// <summary>
    /// Every member is a get-only property, so consumers can only read the simulated values; the
    /// interface offers no way to set them.
    /// </summary>
    public interface IGatewayDataProvider
    {
        /// <summary>
        /// Voltage indicating the relative humidity of the chamber
        /// </summary>
        // DSNL, Digital Signal N, Low.
        float AbsoluteMoistureVoltage { get; }
        float AccelerometerEOP { get; }
        float AccelerometerTemperature { get; }
        /// <summary>
        /// Voltage indicating the pitch/roll of the chamber
        /// </summary>
        // DAEL, Digital Accelerometer E, Low.
        float AccelerometerVoltage { get; }
        /// <summary>
        /// The bulk density of the tested grain 
        /// </summary>
        // DBDC, Digital Bulk Density Compensated.
        float BulkDensity { get; }
        /// <summary>
        /// The weight of the chamber
        /// </summary>
        float ChamberWeight { get; }
        /// <summary>
        /// CPWEOP, CTWEOP, UPWEOP and UTWEOP are float readings, like AccelerometerEOP.
        /// </summary>
        float CPWEOP { get; }
        float CTWEOP { get; }
        /// <summary>
        /// The three level readings are integers, unlike the other readings, which are all float.
        /// </summary>
        int LevelAReading { get; }
        int LevelBReading { get; }
        int LevelCReading { get; }
        /// <summary>
        /// Voltage indicating load cell 1
        /// </summary>
        // DLC1C, Digital Load Cell 1, Compensated.
        float LoadCell1Voltage { get; }
        /// <summary>
        /// Voltage indicating load cell 2
        /// </summary>
        // DLC2C, Digital Load Cell 2, Compensated.
        float LoadCell2Voltage { get; }
        /// <summary>
        /// Voltage indicating load cell 3
        /// </summary>
        // DLC3C, Digital Load Cell 3, Compensated.
        float LoadCell3Voltage { get; }
        /// <summary>
        /// Voltage indicating load cell 4
        /// </summary>
        // DLC4C, Digital Load Cell 4, Compensated.
        float LoadCell4Voltage { get; }
        /// <summary>
        /// The moisture of the tested grain
        /// </summary>
        // DMOC, Digital Moisture 
        float Moisture { get; }
        // DMVAC, Digital Moisture, VA.
        float MoistureSupplyVoltage { get; }
        /// <summary>
        /// The temperature of the grain detected by the moisture sensor
        /// </summary>
        float MoistureTemperature { get; }
        /// <summary>
        /// The oscillator frequency and voltage are two separate float readings.
        /// </summary>
        float OscillatorFrequency { get; }
        float OscillatorVoltage { get; }
        /// <summary>
        /// PlotWeightQ and TestWeightQ sit beside TestWeight as separate float readings.
        /// </summary>
        float PlotWeightQ { get; }
        float TestWeight { get; }
        float TestWeightQ { get; }
        /// <summary>
        /// The uncompensated weight of the chamber
        /// </summary>
        // DUCW, Digital Uncompensated Chamber Weight.
        float UncompensatedChamberWeight { get; }
        /// <summary>
        /// The combined uncompensated weight of all load cells
        /// </summary>
        // DUW, Digital Uncompensated System Weight.
        float UncompensatedWeight { get; }
        float UPWEOP { get; }
        float UTWEOP { get; }
        /// <summary>
        /// The combined compensated weight of all load cells
        /// </summary>
        // DW, Digital System Weight.
        float Weight { get; }
    }
}
