/*
 * Maps a Trait to and from a Trait table row. The eight base columns are reached by fixed position
 * 0 to 7, while DisplayName, Hidden, CollectPostPlot and the three unit columns are reached by
 * name through Try variants, so rows from tables without those columns still convert. Reading
 * parses the stored default value text according to the data type and resolves unit names,
 * including numeric unit codes, to registered units.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core.Data;
using DorneBex.Core.Units;
using DorneBex.Data;
using DorneBex.Data.SqlCe;
using System.Data;
using System.Diagnostics;
using System.Globalization;

namespace ELBELIA.Alta.Storage.System.SqlCe;

public class TraitTableMapper
{
    public static readonly string PrimaryKey = "PK_Trait_Name";
    public static readonly string TableName = "Trait";

    private const string CollectPostPlotField = "CollectPostPlot";
    private const int DataSourceOrdinal = 6;
    private const int DefaultValueOrdinal = 7;
    private const int DescriptionOrdinal = 1;
    internal const string DisplayNameField = "DisplayName";
    private const string EnglishUnitField = "EnglishUnit";
    private const string HiddenField = "Hidden";
    private const int LengthOrdinal = 3;
    private const string MetricUnitField = "MetricUnit";
    private const int NameOrdinal = 0;
    private const int PrecisionOrdinal = 4;
    private const string RawUnitField = "RawUnit";
    private const int RepetitiveOrdinal = 5;
    private const int TypeOrdinal = 2;

    public Trait ConvertRecord(IDataRecord record)
    {
        if (record == null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        var name = DbDataHandler.GetString(NameOrdinal, record);
        var description = DbDataHandler.GetString(DescriptionOrdinal, record);
        // Enum.ToObject accepts any stored number, so a code with no DataType member passes
        // through unchanged and later takes the default branch, which keeps the default value as
        // text.
        var type = (DataType)Enum.ToObject(typeof(DataType), DbDataHandler.GetInt16(TypeOrdinal, record));
        int length = DbDataHandler.GetInt16(LengthOrdinal, record);
        int precision = DbDataHandler.GetInt16(PrecisionOrdinal, record);
        var repetitive = DbDataHandler.GetBoolean(RepetitiveOrdinal, record);
        var dataSource = (TraitDataSource)Enum.ToObject(typeof(TraitDataSource), DbDataHandler.GetInt16(DataSourceOrdinal, record));
        var defaultValue = DbDataHandler.GetString(DefaultValueOrdinal, record);
        var hidden = DbDataHandler.TryGetBoolean(HiddenField, record);
        var postPlot = DbDataHandler.TryGetBoolean(CollectPostPlotField, record);
        var displayName = DbDataHandler.TryGetString(DisplayNameField, record);
        if (String.IsNullOrEmpty(displayName))
        {
            displayName = name;
        }

        // A default that fails to parse for its type leaves DefaultValue null. Float, DateTime and
        // Int are parsed with the invariant culture. Other types keep the raw string.
        object value = null;
        if (!String.IsNullOrEmpty(defaultValue))
        {
            switch (type)
            {
                case DataType.Float:
                    if (float.TryParse(defaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float floatValue))
                    {
                        value = floatValue;
                    }
                    break;
                case DataType.DateTime:
                    if (DateTime.TryParse(defaultValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateValue))
                    {
                        // With DateTimeStyles.None, text without an offset parses as Unspecified,
                        // which ToLocalTime treats as UTC and shifts to local time.
                        value = dateValue.ToLocalTime();
                    }
                    break;
                case DataType.Int:
                    if (int.TryParse(defaultValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
                    {
                        value = intValue;
                    }
                    break;
                default:
                    value = defaultValue;
                    break;
            }
        }

        // A null Hidden or CollectPostPlot value counts as false.
        var trait = new Trait(name, displayName, type)
        {
            Description = description,
            DataSource = dataSource,
            DefaultValue = value,
            Length = length,
            Precision = precision,
            Repetitive = repetitive,
            Hidden = hidden.HasValue && hidden.Value,
            CollectPostPlot = postPlot.HasValue && postPlot.Value,
        };

        // Units are resolved after construction and applied together through SetUnits; a missing
        // or empty unit column gives Unit.None.
        Unit rawUnit = GetUnit(record, RawUnitField),
             metricUnit = GetUnit(record, MetricUnitField),
             englishUnit = GetUnit(record, EnglishUnitField);
        trait.SetUnits(rawUnit, metricUnit, englishUnit);

        return trait;
    }

    /// <summary>
    /// Name and DataType are written only when newRecord is true, so an existing row keeps its key
    /// and stored type even when the Trait's DataType differs. The name check still runs for
    /// updates.
    /// </summary>
    public void FillRecord(ISettableRecord settableRecord, Trait trait, bool newRecord)
    {
        if (settableRecord == null)
        {
            throw new ArgumentNullException(nameof(settableRecord));
        }

        if (trait == null)
        {
            throw new ArgumentNullException(nameof(trait));
        }

        if (String.IsNullOrEmpty(trait.Name))
        {
            throw new ArgumentException("The trait's name cannot be null.");
        }

        if (newRecord)
        {
            settableRecord.SetString(NameOrdinal, trait.Name);
            settableRecord.SetInt16(TypeOrdinal, (short)trait.DataType);
        }


        settableRecord.TrySetString(DisplayNameField, trait.DisplayName);
        settableRecord.SetString(DescriptionOrdinal, trait.Description);
        // In an unchecked context a value outside the Int16 range keeps only its low 16 bits, so a
        // Length of 40000 is stored as -25536.
        settableRecord.SetInt16(LengthOrdinal, (short)trait.Length);
        settableRecord.SetInt16(PrecisionOrdinal, (short)trait.Precision);
        settableRecord.SetBoolean(RepetitiveOrdinal, trait.Repetitive);
        settableRecord.SetInt16(DataSourceOrdinal, (short)trait.DataSource);
        settableRecord.SetString(DefaultValueOrdinal, trait.GetRawDefaultValue());
        settableRecord.TrySetBoolean(HiddenField, trait.Hidden);
        settableRecord.TrySetBoolean(CollectPostPlotField, trait.CollectPostPlot);
        // A null unit is stored as an empty string, which GetUnit reads back as Unit.None.
        settableRecord.TrySetString(RawUnitField, trait.RawUnit == null ? String.Empty : trait.RawUnit.Name);
        settableRecord.TrySetString(MetricUnitField, trait.MetricUnit == null ? String.Empty : trait.MetricUnit.Name);
        settableRecord.TrySetString(EnglishUnitField, trait.EnglishUnit == null ? String.Empty : trait.EnglishUnit.Name);
    }

    /// <summary>
    /// These two read only the key and type columns, without converting the whole row.
    /// </summary>
    public string GetTraitName(IDataRecord record)
    {
        return DbDataHandler.GetString(NameOrdinal, record);
    }

    public DataType GetTraitType(IDataRecord record)
    {
        return (DataType)Enum.ToObject(typeof(DataType), DbDataHandler.GetInt16(TypeOrdinal, record));
    }

    /// <summary>
    /// Resolves a stored unit name in three steps: a registered unit is returned directly,
    /// otherwise a lookup that also registers it is tried, and failing that a trace line is written
    /// and an Unknown unit keeping the name is returned.
    /// </summary>
    private DorneBex.Core.Units.Unit GetUnit(IDataRecord record, string fieldName)
    {
        if (!record.TryGetOrdinal(fieldName, out int unitOrdinal))
            return DorneBex.Core.Units.Unit.None;

        string unitName = DbDataHandler.GetString(unitOrdinal, record);
        if (String.IsNullOrEmpty(unitName))
            return DorneBex.Core.Units.Unit.None;

        // A leading digit marks a numeric code, turned into its OldUnit member name; a number with
        // no member keeps its digits as the name, and Convert.ToInt16 throws FormatException when
        // the whole text is not an integer, such as "3m".
        char first = unitName[0];
        if (Char.IsNumber(first))
        {
            unitName = Enum.ToObject(typeof(OldUnit), Convert.ToInt16(unitName)).ToString();
        }

        if (!Unit.IsRegistered(unitName))
        {
            if (Unit.TryFindAndRegisterUnit(unitName, out var unit))
            {
                return unit;
            }

            Trace.WriteLine("Could not find unit " + unitName);
            return Unit.Unknown(unitName);
        }

        return Unit.GetRegistered(unitName);
    }

}
