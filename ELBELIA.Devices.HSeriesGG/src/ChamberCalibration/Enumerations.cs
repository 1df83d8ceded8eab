/*
 * Two enumerations: the moisture model kinds and the kinds of chamber calibration.
 */
using DorneBex.Core;

namespace ELBELIA.Devices.HSeriesGG.ChamberCalibration
{

    public enum MoistureModelType
    {
        EM2,

        /// <summary>
        /// Only M2 carries an invariant name, "M2.0"; EM2 and SCiO have none.
        /// </summary>
        [InvariantName("M2.0")]
        M2,
        SCiO,
    }

    public enum ChamberCalibrationType
    {
        MoistureCurve,
        MoistureAdjust,
        TestWeight,
        Full,
        M2Adjust,
        ScioAdjust,
        Prompt
    }
}
