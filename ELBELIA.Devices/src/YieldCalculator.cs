/*
 * Converts a harvested weight and a moisture reading into yield per unit of plot area, corrected
 * to a standard moisture. The constructor checks that the standard values and plot size are
 * positive, then precomputes the plot area and the standard ratios. Each Calculate method scales
 * the weight by its dry fraction, divides by the standard dry fraction, and then divides by area.
 * The metric result is per hectare, and the forage result is pounds per acre. The standard result
 * is also divided by a factor derived from bulk density.
 */
using System;
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices
{
    public class YieldCalculator
    {
        private const double AcrePerHectare = 2.47105;
        private const double KilogramsToPound = 2.204620;
        private const double KilogramsToShortTon = 0.001102310;
        private const double OneHectareInSquareMeters = 10000.0;
        private const double YieldRatio = 0.776888553;
        private readonly double _acreage;
        private readonly double _hectarage;
        private readonly double _standardBulkDensity;
        private readonly double _standardMoistureRatio;
        private readonly double _standardYieldEnglish;

        public YieldCalculator(double standardBulkDensity, double standardMoisture, double plotWidth, double plotDepth)
        {
            if (standardBulkDensity <= 0.0)
            {
                throw new ArgumentException(Resource.TheStandardYieldMustBeGreaterThan0, "standardBulkDensity");
            }
            if (standardMoisture <= 0.0)
            {
                throw new ArgumentException(Resource.TheStandardMoistureMustBeGreaterThan_0, "standardMoisture");
            }
            if (plotWidth <= 0.0)
            {
                throw new ArgumentException(Resource.The_plot_width_must_be_greater_than_0, "plotWidth");
            }
            if (plotDepth <= 0.0)
            {
                throw new ArgumentException(Resource.The_plot_depth_must_be_greater_than_0, "plotDepth");
            }
            _standardBulkDensity = standardBulkDensity;
            _standardYieldEnglish = standardBulkDensity * YieldRatio;
            // Example: a standard moisture of 15 gives 0.85, the dry fraction that every result is
            // divided by.
            _standardMoistureRatio = 1.0 - standardMoisture / 100d;
            // Width times depth is taken in square meters: 1.5 by 10 gives 15 m², which is 0.0015
            // hectares or about 0.0037 acres.
            _hectarage = (plotWidth * plotDepth) / OneHectareInSquareMeters;
            _acreage = _hectarage * AcrePerHectare;
        }

        public double CalculateForageYield(double moisture, double weight)
        {
            double metricPounds = weight * KilogramsToPound;
            double moistureRatio = (1.0 - (moisture / 100d));
            double yeildEnglish = metricPounds * moistureRatio;
            double standardPounds = yeildEnglish / _standardMoistureRatio;
            double forageHarvestRate = standardPounds / _acreage;

            return forageHarvestRate;
        }

        public double CalculateMetricYield(double moisture, double weight)
        {
            // Moisture is not checked: 100 gives a yield of 0, and higher values give negative
            // yields.
            double moistureRatio = (1.0 - (moisture / 100d));
            double yield = weight * moistureRatio;
            double standardYield = yield / _standardMoistureRatio;
            // Example: 10 kg at moisture 20 with standard 15 gives 10 × 0.8 / 0.85 ≈ 9.41, which
            // over 0.0015 ha is about 6275.
            double standardMetricYield = standardYield / _hectarage;
            return standardMetricYield;
        }

        public double CalculateStandardYield(double moisture, double weight)
        {
            double metricPounds = weight * KilogramsToPound;
            double moistureRatio = (1.0 - (moisture / 100d));
            double yeildEnglish = metricPounds * moistureRatio;
            double standardPounds = yeildEnglish / _standardMoistureRatio;
            // Unlike the forage result, this divides the standard pounds by the bulk-density
            // factor before dividing by acres.
            double standardYield = standardPounds / _standardYieldEnglish;
            double bushelsPerAcre = standardYield / _acreage;
            return bushelsPerAcre;
        }
    }
}
