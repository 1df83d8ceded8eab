/*
 * Drives the heat-map layer for one trait. It colours each plot and gives its text from cached
 * trait data, using a settings view model for the minimum, maximum, units, formatter and
 * repetitive id. Load and every settings change create the style maker from the settings' minimum
 * and maximum, and GetPlotStyle and Legend read it. A settings change also drops the cached legend
 * and invalidates the whole map. A change to this trait's data invalidates only the plot it
 * touched.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Spatial
{
    public class HeatMapSpatialProvider : SpatialProvider
    {
        private readonly HeatMapSpatialSettingsViewModel _settings;
        private readonly Trait _trait;

        private readonly IAsyncDispatcher _dispatcher;
        /// <summary>
        /// Built on first read and set back to null on each settings change, so the next read uses
        /// the current style maker and units.
        /// </summary>
        private ISpatialLegendViewModel? _legend;
        private HeatMapSpatialStyleMaker? _styleMaker;

        public HeatMapSpatialProvider(IMapStorageAccess storageAccess, Trait trait, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(storageAccess, loggerFactory)
        {
            _trait = trait ?? throw new ArgumentNullException(nameof(trait));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            _settings = new(StorageAccess, trait, dispatcher, loggerFactory);
            _settings.SettingsChanged += WhenSettingsChange;
            StorageAccess.TraitDataChanged += WhenTraitDataChanges;
        }

        public override ISpatialLegendViewModel Legend => _legend ??= new HeatMapLegendViewModel(StorageAccess.MapContext, _styleMaker!, _settings.Units, _trait, _dispatcher);

        public override ISpatialSettingsViewModel Settings => _settings;

        public override async ValueTask<SpatialStyle> GetPlotStyle(PlotKey plotKey)
        {
            //if we are drawing a grid and we are outside of a submap, skip setting a style
            if (GridSpatial.IsOutSideSubMap(plotKey, StorageAccess.MapContext.SubMapContext))
            {
                // Grid plots outside the active submap get a fixed style and skip the data lookup.
                return SpatialStyle.OutsideSubmap;
            }

            // Non-repetitive traits always look up data under RepetitiveId.None, and repetitive
            // ones use the id currently shown in the settings.
            RepetitiveId rep = RepetitiveId.None;
            if (_trait.Repetitive)
            {
                rep = _settings.RepetitiveIds.DisplayValue;
            }

            TraitData? data = await StorageAccess.CachedStorage.GetPlotData(new TraitDataKey(_trait.Name, rep, plotKey));
            if (data == null)
            {
                // Plots with no stored value get the default style instead of a heat colour.
                return SpatialStyle.Default;
            }

            // The stored value is converted to a double with the current culture and then mapped
            // to a colour band.
            return _styleMaker!.GetSpatialStyle(Convert.ToDouble(data.Value, CultureInfo.CurrentCulture));
        }

        public override async ValueTask<string> GetPlotText(PlotKey plotKey)
        {
            RepetitiveId rep = RepetitiveId.None;
            if (_trait.Repetitive)
            {
                rep = _settings.RepetitiveIds.DisplayValue;
            }

            TraitData? data = await StorageAccess.CachedStorage.GetPlotData(new TraitDataKey(_trait.Name, rep, plotKey));
            if (data == null)
            {
                // Plots with no data show empty text.
                return string.Empty;
            }

            // Uses the same formatter and units as the settings, so plot text matches the legend
            // units.
            return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(_settings.Formatter, _settings.Units, data.Value);
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches both event handlers so that storage and settings no longer call back into a
            // disposed provider.
            base.Dispose(disposing);
            StorageAccess.TraitDataChanged -= WhenTraitDataChanges;
            _settings.SettingsChanged -= WhenSettingsChange;
            if (_settings != null)
            {
                _settings.Dispose();
            }
        }

        /// <summary>
        /// If the minimum or maximum cannot be cast to double, the exception is ignored and the
        /// previous style maker stays in place.
        /// </summary>
        private void UpdateStyleMaker()
        {
            try
            {
                _styleMaker = new HeatMapSpatialStyleMaker(Convert.ToDouble(_settings.Minimum.Value), Convert.ToDouble(_settings.Maximum.Value));
            }
            catch (InvalidCastException)
            {
            }
        }

        /// <summary>
        /// Order matters: the settings must load their minimum and maximum before the style maker
        /// is built from them.
        /// </summary>
        public override async Task Load()
        {
            await base.Load();
            await _settings.OnAppearing(new(_settings));
            await _settings.OnAppeared(_settings.Message);
            UpdateStyleMaker();
        }

        /// <summary>
        /// The legend is cleared before the style maker is replaced, so the next Legend read pairs
        /// with the new style maker; the property change then tells bindings to read it again.
        /// </summary>
        private void WhenSettingsChange(object? sender, EventArgs e)
        {
            _legend = null;
            UpdateStyleMaker();
            NotifyMapInvalidated(new());
            OnPropertyChanged(nameof(Legend));
        }

        private void WhenTraitDataChanges(object? sender, PlotDataChangedEventArgs<TraitDataKey> e)
        {
            // Only the trait's name is compared, so changes under any repetitive id invalidate
            // that plot.
            if (e.DataKey.TraitName.Equals(_trait.Name))
            {
                NotifyPlotsInvalidated([e.DataKey.PlotKey]);
            }
        }
    }
}
