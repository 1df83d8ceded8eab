/*
 * An area value stored only as square meters, with every other unit read and written by converting
 * through UnitConverter. Only SquareMeters reaches JSON, because each derived unit is marked
 * JsonIgnore. A serialized area is therefore one number, and setting any unit property overwrites
 * that single stored value.
 */
using DorneBex.Core;
using DorneBex.Core.Units;
using Newtonsoft.Json;

namespace DorneBex.Gis.Units;

public struct Area
{
    public Area(Area src)
    {
        SquareMeters = src.SquareMeters;
    }

    /// <summary>
    /// A null input yields zero square meters rather than failing, so Area(null).Hectares is 0.
    /// </summary>
    public Area(double? squareMeters)
    {
        SquareMeters = squareMeters ?? 0;
    }

    public double SquareMeters { get; set; }

    [JsonIgnore]
    public double Hectares
    {
        get => UnitConverter.ConvertValue(SquareMeters, Unit.SquareMeters, Unit.Hectares);
        // Setting Hectares to 2 stores the square-meter equivalent; reading any other unit
        // afterward converts from that stored value.
        set => SquareMeters = UnitConverter.ConvertValue(value, Unit.Hectares, Unit.SquareMeters);
    }

    [JsonIgnore]
    public double SquareKilometers
    {
        get => UnitConverter.ConvertValue(SquareMeters, Unit.SquareMeters, Unit.SquareKilometers);
        set => SquareMeters = UnitConverter.ConvertValue(value, Unit.SquareKilometers, Unit.SquareMeters);
    }

    [JsonIgnore]
    public double SquareFeet
    {
        get => UnitConverter.ConvertValue(SquareMeters, Unit.SquareMeters, Unit.SquareFeet);
        set => SquareMeters = UnitConverter.ConvertValue(value, Unit.SquareFeet, Unit.SquareMeters);
    }

    [JsonIgnore]
    public double SquareYards
    {
        get => UnitConverter.ConvertValue(SquareMeters, Unit.SquareMeters, Unit.SquareYards);
        set => SquareMeters = UnitConverter.ConvertValue(value, Unit.SquareYards, Unit.SquareMeters);
    }

    [JsonIgnore]
    public double Acres
    {
        get => UnitConverter.ConvertValue(SquareMeters, Unit.SquareMeters, Unit.Acres);
        set => SquareMeters = UnitConverter.ConvertValue(value, Unit.Acres, Unit.SquareMeters);
    }

    [JsonIgnore]
    public double SquareMiles
    {
        get => UnitConverter.ConvertValue(SquareMeters, Unit.SquareMeters, Unit.SquareMiles);
        set => SquareMeters = UnitConverter.ConvertValue(value, Unit.SquareMiles, Unit.SquareMeters);
    }
}
