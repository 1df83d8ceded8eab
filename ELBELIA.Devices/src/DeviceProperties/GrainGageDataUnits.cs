namespace ELBELIA.Devices.DeviceProperties;
using DorneBex.Core.Units;

/// <summary>
/// A group of metadata information shared by grain gage devices.
/// </summary>
public static class GrainGageDataUnits
{
    /// <summary>
    /// Each field is filled on first access through ??=, so every caller shares one instance. The
    /// lazy initialisation is not synchronised, so concurrent first access may build two instances,
    /// and the last one assigned wins.
    /// </summary>
    private static IDevicePropertyValueFormatter? _moistureBackupLogFormatter;
    private static IDevicePropertyValueFormatter? _moistureFormatter;
    private static DevicePropertyUnits? _moistureUnits;
    private static DevicePropertyValueValidator? _moistureValidator;
    private static IDevicePropertyValueFormatter? _testWeightBackupLogFormatter;
    private static DecimalValueFormatter? _testWeightFormatter;
    private static DevicePropertyUnits? _testWeightUnits;
    private static DevicePropertyValueValidator? _testWeightValidator;
    private static IDevicePropertyValueFormatter? _weightBackupLogFormatter;
    private static IDevicePropertyValueFormatter? _weightFormatter;
    private static DevicePropertyUnits? _weightUnits;
    private static DevicePropertyValueValidator? _weightValidator;

    /// <summary> Gets the moisture data source backup log formatter. </summary>
    public static IDevicePropertyValueFormatter MoistureDataSourceBackupLogFormatter =>
        _moistureBackupLogFormatter ??= new DecimalValueFormatter(significantFigures: 3, precision: 3) { ShowTrailingZeroes = true };

    /// <summary> Gets the moisture data source formatter. </summary>
    public static IDevicePropertyValueFormatter MoistureDataSourceFormatter => _moistureFormatter ??= new DecimalValueFormatter(3, 2)
    {
        UseSignificantFigures = true,
        ShowTrailingZeroes = true
    };

    /// <summary> Gets the moisture data source units. </summary>
    public static DevicePropertyUnits MoistureDataSourceUnits => _moistureUnits ??= new(Unit.Percent, Unit.Percent, Unit.Percent);

    /// <summary> Gets the moisture data source validator. </summary>
    public static DevicePropertyValueValidator MoistureDataSourceValidator => _moistureValidator ??= new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 2);

    /// <summary> Gets the test weight data source backup log formatter. </summary>
    public static IDevicePropertyValueFormatter TestWeightDataSourceBackupLogFormatter =>
        _testWeightBackupLogFormatter ??= new DecimalValueFormatter(significantFigures: 3, precision: 3) { ShowTrailingZeroes = true };

    /// <summary>
    /// GetFormatter Gets the formatter for writing and reading test weight values.
    /// </summary>
    /// <value> The test weight value formatter. </value>
    public static IDevicePropertyValueFormatter TestWeightDataSourceFormatter =>
        _testWeightFormatter ??= new DecimalValueFormatter(
            3,
            2,
            3,
            1)
        {
            UseSignificantFigures = true,
            ShowTrailingZeroes = true
        };

    /// <summary>
    /// Gets the units that we want to use.  This is largely for
    /// UI purposes.  This dictates how we are going to show the
    /// weight to the user.
    /// </summary>
    /// <value> The weight device properties formatting units. </value>
    public static DevicePropertyUnits TestWeightDataSourceUnits => _testWeightUnits ??=
        new(Unit.KilogramsPerHectoliter, Unit.KilogramsPerHectoliter, Unit.PoundsPerBushel);

    /// <summary> Gets the test weight data source validator. </summary>
    public static DevicePropertyValueValidator TestWeightDataSourceValidator => _testWeightValidator ??= new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 2);

    /// <summary> Gets the weight data source backup log formatter. </summary>
    public static IDevicePropertyValueFormatter WeightDataSourceBackupLogFormatter =>
        _weightBackupLogFormatter ??= new DecimalValueFormatter(significantFigures: 4, precision: 4) { ShowTrailingZeroes = true };

    /// <summary> Gets the weight data source formatter. </summary>
    public static IDevicePropertyValueFormatter WeightDataSourceFormatter =>
        _weightFormatter ??= new DecimalValueFormatter(
            4,
            3,
            4,
            2)
        {
            UseSignificantFigures = true,
            ShowTrailingZeroes = true,
            ImperialPrecisionThreshold = 10,
            MetricPrecisionThreshold = 1
        };

    /// <summary> Gets the weight data source units. </summary>
    public static DevicePropertyUnits WeightDataSourceUnits => _weightUnits ??=
        new(Unit.Grams, Unit.Kilograms, Unit.Pounds);

    /// <summary> Gets the weight data source validator. </summary>
    public static DevicePropertyValueValidator WeightDataSourceValidator => _weightValidator ??= new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 3);
}
