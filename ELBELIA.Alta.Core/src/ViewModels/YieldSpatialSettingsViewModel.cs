/*
 * Builds the yield settings screen from the YieldSettings record held by ISettings. Plot depth,
 * plot width, standard bulk density and standard moisture are created once in the constructor.
 * Minimum yield, maximum yield and an optional repetitive identifier are rebuilt every time the
 * screen appears. Each decimal setting's save callback replaces the record with a copy that has
 * one field changed. Ok then calls Save and raises the static YieldSettingsChanged event. The
 * repetitive identifier is not kept in the record: it is read from and written to cached map
 * storage under its own key.
 */
using System.Globalization;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels;

public class YieldSpatialSettingsViewModel : SpatialSettingsViewModel<YieldSpatialSettingsMessage>
{
	/// <summary>
	/// Keys passed as the second constructor argument of each setting, next to its display name.
	/// </summary>
	public const string MAXIMUM_YIELD_SETTING = "MaximumYield";
	public const string MINIMUM_YIELD_SETTING = "MinimumYield";
	public const string PLOT_DEPTH_SETTING = "PlotDepth";
	public const string PLOT_WIDTH_SETTING = "PlotWidth";
	public const string STANDARD_BULK_DENSITY_SETTING = "StandardBulkDensity";
	public const string STANDARD_MOISTURE_SETTING = "StandardMoisture";

	private readonly ILoggerFactory _loggerFactory;
	private readonly IMapStorageAccess _storageAccess;
	private readonly ISettings _settings;

	/// <summary>
	/// Static, so subscribers hear changes from every instance; it is raised only from Ok, after
	/// Save.
	/// </summary>
	public static event EventHandler YieldSettingsChanged;

	public YieldSpatialSettingsViewModel(IMapStorageAccess storageAccess, ISettings settings, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
		: base(dispatcher, loggerFactory)
	{
		_storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
		_settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

		var formatter = new DecimalValueFormatter(4, 2);
		var yieldSettings = _settings.YieldSettings;

		// Initial values come from the record read just above. MinimumIsInclusive is false, so
		// zero is rejected and only positive values pass, with 999 as the upper bound.
		PlotDepth = new DecimalSpatialSetting(
			PlotDepthDisplayName, PLOT_DEPTH_SETTING, YieldSettings.PlotDimensionsUnits, yieldSettings.PlotDepth, new DecimalPropertyValueValidator(0d, 999d, 3) { MinimumIsInclusive = false }, formatter,
			SavePlotDepth, loggerFactory.CreateLogger<DecimalSpatialSetting>());

		PlotWidth = new DecimalSpatialSetting(
			PlotWidthDisplayName, PLOT_WIDTH_SETTING, YieldSettings.PlotDimensionsUnits, yieldSettings.PlotWidth, new DecimalPropertyValueValidator(0d, 999d, 3) { MinimumIsInclusive = false }, formatter,
			SavePlotWidth, loggerFactory.CreateLogger<DecimalSpatialSetting>());

		StandardBulkDensity = new DecimalSpatialSetting(
			StandardYieldDisplayName, STANDARD_BULK_DENSITY_SETTING, YieldSettings.BulkDensityUnits, yieldSettings.StandardBulkDensity, new DecimalPropertyValueValidator(0d, 999d, 3) { MinimumIsInclusive = false }, formatter,
			SaveStandardBulkDensity, loggerFactory.CreateLogger<DecimalSpatialSetting>());

		// Moisture uses 100 as its upper bound instead of 999.
		StandardMoisture = new DecimalSpatialSetting(
			StandardMoistureDisplayName, STANDARD_MOISTURE_SETTING, YieldSettings.MoistureUnits, yieldSettings.StandardMoisture, new DecimalPropertyValueValidator(0d, 100d, 3) { MinimumIsInclusive = false }, formatter,
			SaveStandardMoisture, loggerFactory.CreateLogger<DecimalSpatialSetting>());
	}

	/// <summary>
	/// Static readonly, so each string is read from resources once, at type initialization, and
	/// shared by all instances.
	/// </summary>
	public static readonly string MaximumYieldDisplayName = Properties.Resource.YieldSettingsViewModel_MaximumYieldDisplayName_Maximum_Yield;
	public static readonly string MinimumYieldDisplayName = Properties.Resource.YieldSettingsViewModel_MinimumYieldDisplayName_Minimum_Yield;
	public static readonly string PlotDepthDisplayName = Properties.Resource.DecimalSpatialSetting_PlotDepthDisplayName_Plot_Depth;
	public static readonly string PlotWidthDisplayName = Properties.Resource.YieldSettingsViewModel_PlotWidthDisplayName_Plot_Width;
	public static readonly string StandardMoistureDisplayName = Properties.Resource.YieldSettingsViewModel_StandardMoistureDisplayName_Standard_Moisture;
	/// <summary>
	/// Despite its name, this is the label given to StandardBulkDensity.
	/// </summary>
	public static readonly string StandardYieldDisplayName = Properties.Resource.YieldSettingsViewModel_StandardBulkDensityDisplayName_Standard_BulkDensity;

	public override string Header => Properties.Resource.YieldSettingsViewModel_Header_Yield_Settings;
	/// <summary>
	/// Assigned in OnAppeared rather than the constructor, because their units and the record
	/// fields they use depend on the current display unit system.
	/// </summary>
	public DecimalSpatialSetting MaximumYield { get; private set; }
	public DecimalSpatialSetting MinimumYield { get; private set; }
	public DecimalSpatialSetting PlotDepth { get; }
	public DecimalSpatialSetting PlotWidth { get; }
	/// <summary>
	/// Created only when the Weight trait is repetitive.
	/// </summary>
	public SelectableMapSetting<RepetitiveId> RepetitiveIds { get; private set; }
	public DecimalSpatialSetting StandardBulkDensity { get; }
	public DecimalSpatialSetting StandardMoisture { get; }


	public override async Task OnAppeared(YieldSpatialSettingsMessage message)
	{
		await base.OnAppeared(message);
		// Clearing first lets the settings list be rebuilt from scratch on each appearance.
		ClearSettings();

		var formatter = new DecimalValueFormatter(4, 2);

		Trait weightTrait = await _storageAccess.Storage.GetTrait("Weight");
		// A missing Weight trait is treated as not repetitive.
		var isRepetitiveWeight = weightTrait?.Repetitive ?? false;

		var yieldSettings = _settings.YieldSettings;

		// Metric reads and saves the Metric* fields. English reads and saves the English* fields,
		// so each unit system keeps its own yield limits.
		switch (DevicePropertyFormatter.DisplayUnits)
		{
			case Units.Metric:
				MinimumYield = new DecimalSpatialSetting(MinimumYieldDisplayName, MINIMUM_YIELD_SETTING, YieldSettings.MetricYieldUnits, yieldSettings.MetricMinimumYield, new DecimalPropertyValueValidator(0d, 99999d, 3) { MinimumIsInclusive = false }, formatter,
					SaveMetricMinimumYield, _loggerFactory.CreateLogger<DecimalSpatialSetting>());

				MaximumYield = new DecimalSpatialSetting(MaximumYieldDisplayName, MAXIMUM_YIELD_SETTING, YieldSettings.MetricYieldUnits, yieldSettings.MetricMaximumYield, new DecimalPropertyValueValidator(0d, 99999d, 3) { MinimumIsInclusive = false }, formatter,
					SaveMetricMaximumYield, _loggerFactory.CreateLogger<DecimalSpatialSetting>());

				break;
			case Units.English:
				// When Weight is repetitive, English yield is shown in the forage units instead of
				// the regular English yield units.
				var units = isRepetitiveWeight ? YieldSettings.ForageEnglishYieldUnits : YieldSettings.EnglishYieldUnits;
				MinimumYield = new DecimalSpatialSetting(MinimumYieldDisplayName, MINIMUM_YIELD_SETTING, units, yieldSettings.EnglishMinimumYield, new DecimalPropertyValueValidator(0d, 99999d, 3) { MinimumIsInclusive = false }, formatter,
					SaveEnglishMinimumYield, _loggerFactory.CreateLogger<DecimalSpatialSetting>());

				MaximumYield = new DecimalSpatialSetting(MaximumYieldDisplayName, MAXIMUM_YIELD_SETTING, units, yieldSettings.EnglishMaximumYield, new DecimalPropertyValueValidator(0d, 99999d, 3) { MinimumIsInclusive = false }, formatter,
					SaveEnglishMaximumYield, _loggerFactory.CreateLogger<DecimalSpatialSetting>());

				break;
		}

		AddSettings(PlotDepth, PlotWidth, StandardBulkDensity, StandardMoisture, MinimumYield, MaximumYield);

		if (isRepetitiveWeight)
		{
			IReadOnlyList<RepetitiveId> repIds = await _storageAccess.CachedStorage.GetRepetitiveIds("Weight", true);

			// Ordered from highest to lowest Value before the identifiers are offered for
			// selection.
			repIds = repIds.OrderByDescending(r => r.Value).ToList();

			// The initial selection comes from GetDefaultRepetitiveId, and each change is written
			// through SaveRepetitiveId.
			RepetitiveIds = new SelectableMapSetting<RepetitiveId>(Properties.Resource.RepetitiveIdentifierDisplayName, "repId", repIds,
				GetDefaultRepetitiveId, SaveRepetitiveId)
			{
				SortOrder = 0
			};

			AddSetting(RepetitiveIds);
		}

		await ResetSettings();
	}

	private async Task<RepetitiveId> GetDefaultRepetitiveId()
	{
		// Falls back to RepetitiveId.Today in three cases: no stored key, a stored string that
		// TryParse rejects, or a null result from GetSetting.
		var hasRepId = await _storageAccess.CachedStorage.HasSetting("Yield__Spatial__RepId").ConfigureAwait(false);

		return hasRepId ? await _storageAccess.CachedStorage.GetSetting<RepetitiveId?>("Yield__Spatial__RepId", val => RepetitiveId.TryParse(val, out RepetitiveId? parsedRepId) ? parsedRepId : RepetitiveId.Today).ConfigureAwait(false) ?? RepetitiveId.Today : RepetitiveId.Today;
	}

	public override bool CanSelectOk()
	{
		// OK is enabled only while no setting reports HasError; an empty Settings list yields
		// true.
		return Settings.All(setting => !setting.HasError);
	}

	public override IScreenChangeMessage CreateScreenMessage()
	{
		return new YieldSpatialSettingsMessage(this);
	}

	public static YieldSettings GetYieldSettings(ISettings settings)
	{
		return settings.YieldSettings;
	}

	public override async Task Ok()
	{
		// The Save* callbacks only replace the in-memory record. Saving here, before the event
		// fires and before base.Ok, means handlers reading ISettings see the new values.
		_settings.Save();
		YieldSettingsChanged?.Invoke(this, EventArgs.Empty);
		await base.Ok();
	}

	/// <summary>
	/// Each Save* method copies the current record with one field changed and reassigns it, so
	/// edits made to other fields are kept. Each one finishes synchronously.
	/// </summary>
	private Task SaveEnglishMaximumYield(DecimalSpatialSetting setting)
	{
		_settings.YieldSettings = _settings.YieldSettings with { EnglishMaximumYield = setting.Value };

		return Task.CompletedTask;
	}

	private Task SaveEnglishMinimumYield(DecimalSpatialSetting setting)
	{
		_settings.YieldSettings = _settings.YieldSettings with { EnglishMinimumYield = setting.Value };

		return Task.CompletedTask;
	}

	private Task SaveMetricMaximumYield(DecimalSpatialSetting setting)
	{
		_settings.YieldSettings = _settings.YieldSettings with { MetricMaximumYield = setting.Value };

		return Task.CompletedTask;
	}

	private Task SaveMetricMinimumYield(DecimalSpatialSetting setting)
	{
		_settings.YieldSettings = _settings.YieldSettings with { MetricMinimumYield = setting.Value };

		return Task.CompletedTask;
	}

	private Task SavePlotDepth(DecimalSpatialSetting setting)
	{
		_settings.YieldSettings = _settings.YieldSettings with { PlotDepth = setting.Value };

		return Task.CompletedTask;
	}

	private Task SavePlotWidth(DecimalSpatialSetting setting)
	{
		_settings.YieldSettings = _settings.YieldSettings with { PlotWidth = setting.Value };

		return Task.CompletedTask;
	}

	private Task SaveRepetitiveId(SelectableMapSetting<RepetitiveId> setting)
	{
		// DisplayValue.Value is nullable. A value is stored as text formatted with "O" under the
		// current culture. No value deletes the key, so GetDefaultRepetitiveId returns Today on
		// the next appearance.
		var repId = setting.DisplayValue.Value;

		return repId.HasValue ? _storageAccess.CachedStorage.SaveSetting("Yield__Spatial__RepId", repId.Value.ToString("O", CultureInfo.CurrentCulture))
			: _storageAccess.CachedStorage.DeleteSetting("Yield__Spatial__RepId");
	}

	private Task SaveStandardBulkDensity(DecimalSpatialSetting setting)
	{
		_settings.YieldSettings = _settings.YieldSettings with { StandardBulkDensity = setting.Value };

		return Task.CompletedTask;
	}

	private Task SaveStandardMoisture(DecimalSpatialSetting setting)
	{
		_settings.YieldSettings = _settings.YieldSettings with { StandardMoisture = setting.Value };

		return Task.CompletedTask;
	}
}
