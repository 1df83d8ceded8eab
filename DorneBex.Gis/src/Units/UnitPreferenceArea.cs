/*
 * Area unit choices as single bits so they can be combined; both option sets include Dynamic.
 */
namespace DorneBex.Gis.Units;

public enum UnitPreferenceArea
{
    Dynamic         = 1,
    SquareFeet      = 2,
    SquareYards     = 4,
    Acres           = 8,
    SquareMiles     = 16,
    
    SquareMeter     = 32,
    Hectare         = 64,
    SquareKilometers  = 128,

    /// <summary>
    /// Equals 31, every imperial unit plus Dynamic; MetricOptions equals 225.
    /// </summary>
    ImperialOptions = 2 | 4 | 8 | 16 | Dynamic,
    MetricOptions = 32 | 64 | 128 | Dynamic
}
