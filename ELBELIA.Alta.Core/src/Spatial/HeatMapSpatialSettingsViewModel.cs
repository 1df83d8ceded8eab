/*
 * Builds the editable heat-map settings for one trait and keeps them in step with map storage.
 * Each time the view appears, UpdateSettings clears the list and rebuilds it: a repetitive-id
 * selector for repetitive traits, then minimum and maximum range settings for Int and Float
 * traits. Each value is read from storage or falls back to a trait-based default, and each edit is
 * written back through a save callback. The constructor subscribes to storage change events and
 * Dispose unsubscribes; a stored minimum or maximum that differs from the held value triggers a
 * rebuild. Formatter, units and validator are picked lazily: the three named grain traits get
 * fixed shared objects, and other traits get objects derived from their data type, length and
 * precision.
 */
using System.Globalization;
using DorneBex.Core;
using DorneBex.Mvvm;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial;

[Injectable(InjectAs.Transient)]
public class HeatMapSpatialSettingsViewModel : SpatialSettingsViewModel<HeatMapSpatialSettingsMessage>
{
  private readonly ILoggerFactory m_loggerFactory;
  private readonly IMapStorageAccess m_storageAccess;
  private readonly Trait m_trait;
  /// <summary>
  /// These lazy fields stay null until their property is first read. The minimum and maximum fields
  /// stay null until CreateSettings runs for an Int or Float trait.
  /// </summary>
  private IDevicePropertyValueFormatter? m_formatter;
  private DecimalSpatialSetting? m_maximum;
  private DecimalSpatialSetting? m_minimum;
  private DevicePropertyUnits? m_units;
  private DevicePropertyValueValidator? m_validator;

  public HeatMapSpatialSettingsViewModel(
    IMapStorageAccess storageAccess,
    Trait trait,
    IAsyncDispatcher dispatcher,
    ILoggerFactory loggerFactory)
    : base(dispatcher, loggerFactory)
  {
    m_storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
    m_trait = trait ?? throw new ArgumentNullException(nameof(trait));
    m_loggerFactory = loggerFactory;
    // The handler holds this instance, so Dispose must remove it; otherwise storage keeps the view
    // model alive and rebuilds it after disposal.
    m_storageAccess.SettingChanged += WhenSettingChanges;
  }

  public IDevicePropertyValueFormatter Formatter
  {
    // The default is built on first read and cached. Assigning null through the setter makes the
    // next read rebuild the default.
    get => m_formatter ?? (m_formatter = GetDefaultFormatter());
    set => m_formatter = value;
  }

  public override string Header => string.Format(Resource.HeatMapSettingsHeaderFormat, m_trait.DisplayName);

  public DecimalSpatialSetting Maximum
  {
    get => m_maximum!;
    set => SetProperty(ref m_maximum, value);
  }

  public DecimalSpatialSetting Minimum
  {
    get => m_minimum!;
    set => SetProperty(ref m_minimum, value);
  }

  /// <summary>
  /// This stays null for traits that are not repetitive, because only CreateSettings assigns it.
  /// </summary>
  public SelectableMapSetting<RepetitiveId> RepetitiveIds { get; private set; } = null!;

  public DevicePropertyUnits Units => m_units ?? (m_units = GetDefaultUnits());

  public DevicePropertyValueValidator Validator => m_validator ?? (m_validator = GetDefaultValidator(m_trait));

  /// <summary>
  /// The minimum and maximum keys come from the public static builders, so outside readers using
  /// GetSavedMinimum or GetSavedMaximum hit the same entries. For example, a trait named "Yield"
  /// gives "Yield__Spatial__Max".
  /// </summary>
  private string MaximumKey => GetMaximumKey(m_trait);

  private string MinimumKey => GetMinimumKey(m_trait);

  private string RepIdKey => $"{m_trait.Name}__Spatial__RepId";

  /// <summary>
  /// Rebuilding on every appearance picks up values that were stored while the view was hidden.
  /// </summary>
  public override async Task OnAppeared(HeatMapSpatialSettingsMessage message)
  {
    await base.OnAppeared(message);
    await UpdateSettings();
  }

  /// <summary>
  /// Name matches are tried before reserved-trait equality. For any other trait, the validator's
  /// lower bound is used unless it is a full-range sentinel, which becomes 0. For example, an Int
  /// trait's validator starts at int.MinValue, so its default minimum is 0.
  /// </summary>
  public static double GetDefaultMinimum(Trait trait)
  {
    return trait switch
    {
      { Name: "Weight" } => 1360.78,
      _ when trait == ReservedTraits.WeightTrait => 1360.78,
      { Name: "Moisture" } => 5,
      _ when trait == ReservedTraits.MoistureTrait => 5,
      { Name: "TestWeight" } => 30,
      _ when trait == ReservedTraits.TestWeightTrait => 30,
      _ => GetDefaultValidator(trait) switch
      {
        DecimalPropertyValueValidator decimalValidator => double.MinValue.Equals(decimalValidator.MinimumValue)
        || decimalValidator.MinimumValue <= float.MinValue
          ? 0
          : decimalValidator.MinimumValue,
        NumericPropertyValueValidator numValidator => int.MinValue.Equals(numValidator.MinimumValue)
          ? 0
          : numValidator.MinimumValue,
        _ => 0
      }
    };
  }

  public static string GetMaximumKey(Trait trait)
  {
    return $"{trait.Name}__Spatial__Max";
  }

  public static string GetMinimumKey(Trait trait)
  {
    return $"{trait.Name}__Spatial__Min";
  }

  /// <summary>
  /// The stored text is parsed with the invariant culture, matching how SaveMaximumSetting writes
  /// it.
  /// </summary>
  public static async Task<double> GetSavedMaximum(Trait trait, IMapStorage storage)
  {
    var hasMax = await storage.HasSetting(GetMaximumKey(trait));
    return hasMax
      ? await storage.GetSetting(GetMaximumKey(trait), s => Convert.ToDouble(s, CultureInfo.InvariantCulture))
      : GetDefaultMaximum(trait);
  }

  public static async Task<double> GetSavedMinimum(Trait trait, IMapStorage storage)
  {
    var hasMin = await storage.HasSetting(GetMinimumKey(trait));
    return hasMin
      ? await storage.GetSetting(GetMinimumKey(trait), s => Convert.ToDouble(s, CultureInfo.InvariantCulture))
      : GetDefaultMinimum(trait);
  }

  /// <summary>
  /// For other traits, the default is the decimal validator's maximum when it is below 10^Length −
  /// 1. Otherwise it is the largest Length-digit number. For example, a Float trait of length 4 has
  /// a validator maximum of double.MaxValue, so the default is 9999. Lengths above 9 are capped at
  /// int.MaxValue because 10^10 − 1 would overflow the int cast.
  /// </summary>
  private static double GetDefaultMaximum(Trait trait)
  {
    return trait switch
    {
      { Name: "Weight" } => 14968.5,
      _ when trait == ReservedTraits.WeightTrait => 14968.5,
      { Name: "Moisture" } => 35,
      _ when trait == ReservedTraits.MoistureTrait => 35,
      { Name: "TestWeight" } => 100,
      _ when trait == ReservedTraits.TestWeightTrait => 100,
      _ => GetDefaultValidator(trait) is DecimalPropertyValueValidator v && v.MaximumValue < Math.Pow(10, trait.Length) - 1
        ? v.MaximumValue
        : trait.Length > 9
          ? int.MaxValue
          : (int)(Math.Pow(10, trait.Length) - 1)
    };
  }

  /// <summary>
  /// The fallback validators span the full int or double range; GetDefaultMinimum treats those
  /// bounds as unbounded.
  /// </summary>
  private static DevicePropertyValueValidator GetDefaultValidator(Trait trait)
  {
    DevicePropertyValueValidator validator = (trait switch
    {
      { Name: "Weight" } => GrainGageDataUnits.WeightDataSourceValidator,
      _ when trait == ReservedTraits.WeightTrait => GrainGageDataUnits.WeightDataSourceValidator,
      { Name: "Moisture" } => GrainGageDataUnits.MoistureDataSourceValidator,
      _ when trait == ReservedTraits.MoistureTrait => GrainGageDataUnits.MoistureDataSourceValidator,
      { Name: "TestWeight" } => GrainGageDataUnits.TestWeightDataSourceValidator,
      _ when trait == ReservedTraits.TestWeightTrait => GrainGageDataUnits.TestWeightDataSourceValidator,
      _ => trait.DataType switch
      {
        DataType.Int => new NumericPropertyValueValidator(int.MinValue, int.MaxValue),
        _ => new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 3)
      }
    });
    return validator;
  }

  public override bool CanSelectOk()
  {
    // With no settings present, All returns true, so OK stays enabled.
    return Settings.All(setting => !setting.HasError);
  }

  public override IScreenChangeMessage CreateScreenMessage()
  {
    return new HeatMapSpatialSettingsMessage(this);
  }

  protected override void Dispose(bool disposing)
  {
    base.Dispose(disposing);
    // This unsubscribes whatever the disposing flag is.
    m_storageAccess.SettingChanged -= WhenSettingChanges;
  }

  private async Task CreateSettings()
  {
    var settings = new List<SpatialSetting>();

    // Settings are added in a fixed order: the repetitive selector first, then minimum and
    // maximum. Traits of other data types get no range settings.
    if (m_trait.Repetitive)
    {
      var repIds = await m_storageAccess.CachedStorage.GetRepetitiveIds(m_trait.Name, true);
      // The ids are sorted by Value, highest first.
      repIds = repIds.OrderByDescending(r => r.Value).ToList();
      // The selector reads its current value through GetSavedRepetitiveId and persists changes
      // through SaveLastSelectedRepId.
      RepetitiveIds = new SelectableMapSetting<RepetitiveId>(Resource.RepetitiveIdentifierDisplayName,
        $"{m_trait.Name}-repId", repIds, GetSavedRepetitiveId, SaveLastSelectedRepId) { SortOrder = 0 };
      settings.Add(RepetitiveIds);
    }
    if (m_trait.DataType is DataType.Int or DataType.Float)
    {
      // Passes Units, so the trait's default units are built on first use if not yet read.
      Minimum = new DecimalSpatialSetting(Resource.Minimum, string.Format(Resource.Min__0_, m_trait.Name), Units,
        await GetSavedMinimum(m_trait, m_storageAccess.Storage), Validator, Formatter, SaveMinimumSetting,
        m_loggerFactory.CreateLogger<DecimalSpatialSetting>());
      Maximum = new DecimalSpatialSetting(Resource.Maximum, string.Format(Resource.Max__0_, m_trait.Name), Units,
        await GetSavedMaximum(m_trait, m_storageAccess.Storage), Validator, Formatter, SaveMaximumSetting,
        m_loggerFactory.CreateLogger<DecimalSpatialSetting>());

      // The property setters above stored into these fields, so they are non-null here.
      settings.Add(m_minimum!);
      settings.Add(m_maximum!);
    }

    AddSettings(settings.ToArray());
    await ResetSettings();
  }

  /// <summary>
  /// For an undefined non-Int trait, a device-sourced trait gets a fixed first argument of 10 with
  /// significant figures off. Other traits get Length + 1, or 4 when Length is 0. For example,
  /// Length 5 with Precision 2 gives DecimalValueFormatter(6, 2).
  /// </summary>
  private IDevicePropertyValueFormatter GetDefaultFormatter()
  {
    IDevicePropertyValueFormatter formatter = (m_trait switch
    {
      { Name: "Weight" } => GrainGageDataUnits.WeightDataSourceFormatter,
      _ when m_trait == ReservedTraits.WeightTrait => GrainGageDataUnits.WeightDataSourceFormatter,
      { Name: "Moisture" } => GrainGageDataUnits.MoistureDataSourceFormatter,
      _ when m_trait == ReservedTraits.MoistureTrait => GrainGageDataUnits.MoistureDataSourceFormatter,
      { Name: "TestWeight" } => GrainGageDataUnits.TestWeightDataSourceFormatter,
      _ when m_trait == ReservedTraits.TestWeightTrait => GrainGageDataUnits.TestWeightDataSourceFormatter,
      _ => m_trait.DataType switch
      {
        DataType.Int => new NumericValueFormatter(),
        _ => (m_trait.DataSource == TraitDataSource.Device
          ? new DecimalValueFormatter(10, m_trait.Precision)
          {
            UseSignificantFigures = false,
            ShowTrailingZeroes = false
          }
          : new DecimalValueFormatter(m_trait.Length == 0 ? 4 : m_trait.Length + 1, m_trait.Precision)
          {
            UseSignificantFigures = true,
            ShowTrailingZeroes = false
          })
      }
    });
    return formatter;
  }

  private DevicePropertyUnits GetDefaultUnits()
  {
    DevicePropertyUnits units = (m_trait switch
    {
      { Name: "Weight" } => GrainGageDataUnits.WeightDataSourceUnits,
      _ when m_trait == ReservedTraits.WeightTrait => GrainGageDataUnits.WeightDataSourceUnits,
      { Name: "Moisture" } => GrainGageDataUnits.MoistureDataSourceUnits,
      _ when m_trait == ReservedTraits.MoistureTrait => GrainGageDataUnits.MoistureDataSourceUnits,
      { Name: "TestWeight" } => GrainGageDataUnits.TestWeightDataSourceUnits,
      _ when m_trait == ReservedTraits.TestWeightTrait => GrainGageDataUnits.TestWeightDataSourceUnits,
      _ => new DevicePropertyUnits(m_trait.RawUnit, m_trait.MetricUnit, m_trait.EnglishUnit)
    });
    return units;
  }

  private async Task<RepetitiveId> GetSavedRepetitiveId()
  {
    // A missing key, text that does not parse, or a null result each yield RepetitiveId.Today.
    var hasRepId = await m_storageAccess.CachedStorage.HasSetting(RepIdKey).ConfigureAwait(false);
    return hasRepId
      ? await m_storageAccess.CachedStorage.GetSetting(RepIdKey,
        val => RepetitiveId.TryParse(val, out var repId) ? repId : RepetitiveId.Today).ConfigureAwait(false) ??
      RepetitiveId.Today
      : RepetitiveId.Today;
  }

  private Task SaveLastSelectedRepId(SelectableMapSetting<RepetitiveId> setting)
  {
    var repId = setting.DisplayValue.Value;
    // An empty selection deletes the key, so the next read falls back to Today.
    return repId.HasValue
      ? m_storageAccess.CachedStorage.SaveSetting(RepIdKey, repId.Value.ToString("O", CultureInfo.CurrentCulture))
      : m_storageAccess.CachedStorage.DeleteSetting(RepIdKey);
  }

  private Task SaveMaximumSetting(DecimalSpatialSetting setting)
  {
    return m_storageAccess.CachedStorage.SaveSetting(MaximumKey,
      Convert.ToString(setting.Value, CultureInfo.InvariantCulture));
  }

  private Task SaveMinimumSetting(DecimalSpatialSetting setting)
  {
    return m_storageAccess.CachedStorage.SaveSetting(MinimumKey,
      Convert.ToString(setting.Value, CultureInfo.InvariantCulture));
  }

  private async Task UpdateSettings()
  {
    // Clearing first stops CreateSettings from adding a second copy of each setting; notification
    // comes last so listeners see the finished list.
    ClearSettings();
    await CreateSettings();
    await NotifySettingsChanged();
  }

  /// <summary>
  /// This is an async void handler, so the event raiser cannot await it or catch its exceptions;
  /// the work runs inside e.HandleAsync. Key names are compared ordinally.
  /// </summary>
  private async void WhenSettingChanges(object? sender, SettingChangedEventArgs e)
  {
    if (e.Name.Equals(MinimumKey))
    {
      await e.HandleAsync(async () =>
      {
        var current = await GetSavedMinimum(m_trait, m_storageAccess.CachedStorage);
        // The double.Epsilon tolerance makes this almost exact equality. A stored 5 against a held
        // 5 returns early, so a change matching the value already held does not rebuild.
        if (Math.Abs(m_minimum!.Value - current) <= double.Epsilon)
        {
          return;
        }

        await UpdateSettings();
      });
      return;
    }

    if (!e.Name.Equals(MaximumKey))
    {
      return;
    }

    await e.HandleAsync(async () =>
    {
      var current = await GetSavedMaximum(m_trait, m_storageAccess.CachedStorage);
      if (Math.Abs(m_maximum!.Value - current) <= double.Epsilon)
      {
        return;
      }

      await UpdateSettings();
    });
  }
}
