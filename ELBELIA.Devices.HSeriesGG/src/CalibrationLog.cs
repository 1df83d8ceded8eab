/*
 * String constants for calibration log fields, most with their unit in parentheses as part of the
 * value.
 */
namespace ELBELIA.Devices.HSeriesGG
{
    public static class CalibrationLog
    {
        /// <summary>
        /// The unit is part of the string itself, so ChamberVolume always reads "ChamberVolume
        /// (cm^3)", never the bare name.
        /// </summary>
        public const string ChamberVolume = "ChamberVolume (cm^3)";
        public const string ChamberWeight = "ChamberWeight (kg)";
        public const string CurveName = "CurveName";
        public const string GrainType = "GrainType";
        public const string M2Moisture = "M2Moisture (%)";
        public const string MoistVolts = "MoistVolts (V)";
        public const string Offset = "Offset (%)";
        public const string OscF = "OscF (MHz)";
        public const string OscV = "OscV (mV)";
        public const string ProbeTemp = "ProbeTemp (C)";
        public const string RefMoisture = "RefMoisture (%)";
        public const string RefTestWeight = "RefTestWeight (kg/hL)";
        public const string Sample = "Sample";
        public const string TestWeight = "TestWeight (kg/hL)";
        public const string Timestamp = "Timestamp";
    }
}
