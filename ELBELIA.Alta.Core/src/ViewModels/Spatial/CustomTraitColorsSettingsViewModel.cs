using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.WebApi.Shared;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Spatial;

/// <summary>
/// Singleton, so the static ColorPaletteChanged event and the template subscription live for the
/// whole app; Dispose is where both are detached.
/// </summary>
[Injectable(InjectAs.Singleton)]
public class CustomTraitColorsSettingsViewModel : SpatialSettingsViewModel<CustomTraitColorsMessage>
{
    #region Fields

    private const int DefaultTraitsVisible = 5;
    private const int MaxTraitsVisible = 5;
    private const int MinTraitsVisible = 1;

    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly ITemplateContext _templateContext;

    #endregion Fields

    #region Constructors

    public CustomTraitColorsSettingsViewModel(IMapStorageAccess mapStorageAccess, ITemplateContext templateContext, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
        : base(dispatcher, loggerFactory)
    {
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        // Not null-checked like mapStorageAccess, yet the constructor subscribes to
        // TemplateChanged on it right away, so a null context throws here.
        _templateContext = templateContext;

        // Number of traits than can be shown on-screen -- you can only display what can fit
        TraitsVisible = new NumericMapSetting(Resource.TraitsVisible, Resource.TraitsVisible, MinTraitsVisible, MaxTraitsVisible, RetrieveSavedTraitsVisible, SaveTraitsVisible, loggerFactory.CreateLogger<NumericMapSetting>());
        AddSetting(TraitsVisible);

        // Color palette picker
        ColorPaletteSetting = new SelectableMapSetting(
            Resource.ColorPalette,
            Resource.ColorPalette,
            new List<object>(ColorPalette.Palettes),
            async () => await RetrieveSavedColorPalette(),
            SaveColorPalette);
        // Saving the palette raises the static ColorPaletteChanged so map views redraw with the
        // new colors.
        ColorPaletteSetting.Saved += OnColorPaletteSaved;
        AddSetting(ColorPaletteSetting);

        // Plot text settings
        _templateContext.TemplateChanged += OnTemplateChanged;
    }

    #endregion Constructors

    #region Events

    public static event EventHandler<AsyncEventArgs> ColorPaletteChanged;

    #endregion Events

    #region Properties

    public SelectableMapSetting ColorPaletteSetting { get; }

    public override string Header => Resource.Settings;

    public SelectableMapSetting PlotTextSetting { get; private set; }

    public NumericMapSetting TraitsVisible { get; }

    #endregion Properties

    #region Methods

    // PUBLIC METHODS

    public override async Task OnAppeared(CustomTraitColorsMessage message)
    {
        await base.OnAppeared(message);

        // Traits visible is reset before the plot text setting is rebuilt, and ResetSettings then
        // reloads every registered setting from storage.
        await TraitsVisible.Reset();
        await AddPlotTextSetting();

        await ResetSettings();
    }

    /// <summary>
    /// Only the traits-visible number is validated; palette and plot text are picked from fixed
    /// lists.
    /// </summary>
    public override bool CanSelectOk() => !TraitsVisible.HasError;

    public override IScreenChangeMessage CreateScreenMessage() => new CustomTraitColorsMessage(this);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        ColorPaletteSetting.Saved -= OnColorPaletteSaved;
        _templateContext.TemplateChanged -= OnTemplateChanged;
    }

    protected async ValueTask NotifyColorPaletteChanged()
    {
        // Invoked with null args; subscribers must not rely on the event args.
        await ColorPaletteChanged.InvokeAsync(this, null);
    }

    private async Task AddPlotTextSetting()
    {
        // Identifiers come first, then custom traits, so when the saved value is not found the
        // fallback is the first identifier, or the first trait if there are none.
        List<object> traitsAndIds = new();

        // Get All Identifiers
        var idents = await _mapStorageAccess.CachedStorage.GetAllIdentifiers();
        if (idents is not null)
        {
            traitsAndIds.AddRange(idents);
        }

        // Get All Custom traits
        if (_templateContext.Template is not null && _templateContext?.Template?.CustomTraits is not null)
        {
            traitsAndIds.AddRange(_templateContext.Template.CustomTraits);
        }

        // Plot text will need to be refreshed on Yield Map when it changes in SPATIAL SETTINGS
        if (PlotTextSetting is not null)
        {
            // The old setting is removed and disposed before the replacement is added, so only one
            // plot text setting is ever registered.
            RemoveSetting(PlotTextSetting);
            PlotTextSetting.Dispose();
        }

        // Plot text source setting display
        PlotTextSetting = new SelectableMapSetting(
            Resource.PlotTextSource,
            Resource.PlotTextSource,
            traitsAndIds,
            async () => await RetrieveSavedPlotTextSource(traitsAndIds),
            SavePlotTextSource)
        {
            SortOrder = 1
        };
        AddSetting(PlotTextSetting);
    }
    // We must differentiate between string setting VALUES.
    // Save this as Trait__ or Id__ in the final output
    // Description: If its a trait or an Id, only one needs be loaded in as Selected 
    private object GetPlotTextSourceFromString(string settingValueString, List<object> selectableValues)
    {
        // Save setting is "Current traits" parsed into Id__ or Trait__
        settingValueString = settingValueString.Replace(ReservedSettings.CurrentTraitsPlotText, string.Empty);
        // If its an identifier
        if (settingValueString.Contains("Id__"))
        {
            // Values are stored as CurrentTraitsPlotText + "Id__" + name; stripping both prefixes
            // leaves the bare name, e.g. "Id__Row" gives "Row".
            var parsedValueStr = settingValueString.Replace("Id__", string.Empty).Trim();
            // Choose the selected option based on the db value
            foreach (var val in selectableValues)
            {
                // Name match is exact and case-sensitive; a renamed identifier falls through to
                // the first option.
                if (val is Identifier ident && ident.Name.Equals(parsedValueStr))
                {
                    return val;
                }
            }
        }
        else
        {
            // Anything without "Id__" is treated as a trait name, so a bare name without a prefix
            // is still matched against traits.
            var parsedValueStr = settingValueString.Replace("Trait__", string.Empty).Trim();

            // Choose the selected option based on the db value
            foreach (var val in selectableValues)
            {
                if (val is Trait trait && trait.Name.Equals(parsedValueStr))
                {
                    return val;
                }
            }
        }

        // In case something goes wrong, select the first option
        return selectableValues.FirstOrDefault();
    }

    /// <summary>
    /// async void is needed for the event signature; HandleAsync lets the raiser await the
    /// notification.
    /// </summary>
    private async void OnColorPaletteSaved(object sender, AsyncEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            await NotifyColorPaletteChanged();
        });
    }

    /// <summary>
    /// Rebuilds the plot text list when the template changes, since the custom traits offered
    /// depend on it. Runs fire-and-forget, so the list may update after the event returns.
    /// </summary>
    private void OnTemplateChanged(object sender, TemplateChangedEventArgs e) => AddPlotTextSetting().SafeFireAndForget();

    // Retrieves settings from storage
    private async Task<ColorPalette> RetrieveSavedColorPalette()
    {
        bool savedSettingExists = await _mapStorageAccess.CachedStorage.HasSetting(ReservedSettings.TraitColorPalette);
        if (!savedSettingExists)
        {
            return ColorPalette.Default;
        }

        return await _mapStorageAccess.CachedStorage.GetSetting(ReservedSettings.TraitColorPalette, ColorPalette.FromString);
    }

    private async Task<object> RetrieveSavedPlotTextSource(List<object> traitsAndIds)
    {
        bool savedSettingExists = await _mapStorageAccess.CachedStorage.HasSetting(ReservedSettings.CurrentTraitsPlotText);
        if (!savedSettingExists)
        {
            // With nothing saved, the plot text defaults to the template's first custom trait
            // rather than an item picked from traitsAndIds.
            return _templateContext.GetCustomTraitAtIndex(0);
        }

        return await _mapStorageAccess.CachedStorage.GetSetting(ReservedSettings.CurrentTraitsPlotText, s => GetPlotTextSourceFromString(s, traitsAndIds));
    }

    private async Task<int> RetrieveSavedTraitsVisible()
    {
        // If a DB setting exists, pull it from the DB else use default values
        bool savedSettingExists = await _mapStorageAccess.CachedStorage.HasSetting(ReservedSettings.TraitsVisible);
        if (savedSettingExists)
        {
            // Stored as an invariant-culture integer string by SaveTraitsVisible.
            return await _mapStorageAccess.CachedStorage.GetSetting(ReservedSettings.TraitsVisible, Convert.ToInt32);
        }

        return DefaultTraitsVisible;
    }

    // Saves settings to storage
    private async Task SaveColorPalette(SelectableMapSetting setting)
    {
        if (setting.DisplayValue is ColorPalette paletteToSave)
        {
            await _mapStorageAccess.Storage.SaveSetting(ReservedSettings.TraitColorPalette, SerializationHelper.SerializeToString(paletteToSave));
        }
    }

    // Save should be the same for when a Yield Map is FIRST opened and IF the setting is changed
    [Localizable(false)]
    private async Task SavePlotTextSource(SelectableMapSetting setting)
    {
        if (setting.DisplayValue is Identifier id)
        {
            // The key is repeated as a prefix in the value; GetPlotTextSourceFromString strips it
            // before reading the Id__ or Trait__ marker.
            await _mapStorageAccess.Storage.SaveSetting(ReservedSettings.CurrentTraitsPlotText, $"{ReservedSettings.CurrentTraitsPlotText}" + "Id__" + $"{id.Name}");
        }

        if (setting.DisplayValue is Trait trait)
        {
            await _mapStorageAccess.Storage.SaveSetting(ReservedSettings.CurrentTraitsPlotText, $"{ReservedSettings.CurrentTraitsPlotText}" + "Trait__" + $"{trait.Name}");
        }
    }

    private async Task SaveTraitsVisible(NumericMapSetting setting)
    {
        // Save the last entered value, unless it's invalid
        int saveSetting = setting.SavedValue;
        // DisplayValue holds the typed text; when it is non-empty it is parsed and takes
        // precedence over SavedValue.
        string secondSetting = setting.DisplayValue.ToString();
        if (!string.IsNullOrEmpty(secondSetting))
        {
            // A failed TryParse sets saveSetting to 0, which is below MinTraitsVisible of 1.
            int.TryParse(secondSetting, out saveSetting);
        }

        await _mapStorageAccess.Storage.SaveSetting(ReservedSettings.TraitsVisible, saveSetting.ToString(CultureInfo.InvariantCulture));
    }

    #endregion Methods
}
