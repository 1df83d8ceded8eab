/*
 * Builds the heat-map legend, with one coloured row for each entry in the style maker's colour
 * dictionary and its values converted into the chosen display units. Two sentinel keys,
 * double.MinValue and double.MaxValue, become "below minimum" and "above maximum" rows. Every
 * other key becomes a range from the key to the key plus RangeIncrement. A shared number format,
 * chosen from the spread between minimum and maximum, keeps all labels at the same precision. The
 * legend is built by the constructor, and CreateLegend can be called again to rebuild
 * LegendElements.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace ELBELIA.Alta.Spatial
{
    /// <summary>
    /// Transient, so each resolution gets its own legend bound to the style maker and units passed
    /// in.
    /// </summary>
    [DorneBex.Core.Injectable(DorneBex.Core.InjectAs.Transient)]
    public sealed class HeatMapLegendViewModel : SpatialLegendViewModel<HeatMapLegendMessage>
    {
        #region Private Members

        private readonly HeatMapSpatialStyleMaker _styleMaker;
        private readonly DevicePropertyUnits _units;
        private readonly IAsyncDispatcher _dispatcher;
        /// <summary>
        /// Stays null when built without a trait, and then the number format depends only on the
        /// value spread.
        /// </summary>
        private readonly DataType? _dataType = null;

        #endregion Private Members

        #region Construction

        /// <summary>
        /// Checks its arguments and then builds the legend at once, so LegendElements is filled
        /// when construction returns.
        /// </summary>
        public HeatMapLegendViewModel(MapProjectContext mapContext, HeatMapSpatialStyleMaker styleMaker, DevicePropertyUnits units, IAsyncDispatcher dispatcher)
            : base(mapContext)
        {
            _styleMaker = styleMaker ?? throw new ArgumentNullException(nameof(styleMaker));
            _units = units ?? throw new ArgumentNullException(nameof(units));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            CreateLegend();
        }

        /// <summary>
        /// Chains to the first constructor and then records the trait's data type, which picks the
        /// whole-number format when the type is Int.
        /// </summary>
        public HeatMapLegendViewModel(MapProjectContext mapContext, HeatMapSpatialStyleMaker styleMaker, DevicePropertyUnits units, Trait trait, IAsyncDispatcher dispatcher)
            : this(mapContext, styleMaker, units, dispatcher)
        {
            ArgumentNullException.ThrowIfNull(trait, nameof(trait));
            _dataType = trait.DataType;
        }

        #endregion Construction

        #region Methods

        public override void CreateLegend()
        {
            List<LegendElement> legendElements = [];

            // The short unit text is appended to every row label after a single space.
            string unitString = DevicePropertyFormatter.ConvertToDisplayUnitsShort(_units);

            // The decimal places depend on the spread between maximum and minimum in display units
            // against the number of colour bands. For example, with 11 bands, a spread of 150
            // shows whole numbers, 5 shows "0.##" and 0.5 shows "0.###". An Int trait always
            // shows whole numbers.
            string format = _dataType.HasValue && _dataType.Value == DataType.Int ? "0" : (DevicePropertyFormatter.GetConvertedValueInDisplayUnits(_units, _styleMaker.Maximum) - DevicePropertyFormatter.GetConvertedValueInDisplayUnits(_units, _styleMaker.Minimum)) switch
            {
                double dist when dist > ((_styleMaker.ColorDictionary.Count - 1) * 10) => "0",
                double dist when dist < 0.01 => "0.######",
                double dist when dist < 1 => "0.###",
                double dist when dist < (_styleMaker.ColorDictionary.Count - 1) => "0.##",
                _ => "0.#"
            };

            // Each dictionary entry yields exactly one legend row carrying that entry's colour.
            foreach (KeyValuePair<double, System.Windows.Media.Color> kvp in _styleMaker.ColorDictionary)
            {
                // A double.MinValue key marks the band below the minimum, so it is labelled with
                // the converted Minimum and not with the key.
                if (double.MinValue.Equals(kvp.Key))
                {
                    legendElements.Add(new LegendElement(kvp.Value,
                        Resource.HeatMapLegendViewModel_HeatMapLegendViewModel_Below_ + DevicePropertyFormatter.GetConvertedValueInDisplayUnits(_units, _styleMaker.Minimum).ToString(format, CultureInfo.CurrentCulture) + " " + unitString, _dispatcher));
                }
                else if (double.MaxValue.Equals(kvp.Key))
                {
                    legendElements.Add(new LegendElement(kvp.Value,
                        Resource.HeatMapLegendViewModel_HeatMapLegendViewModel_Above_ + DevicePropertyFormatter.GetConvertedValueInDisplayUnits(_units, _styleMaker.Maximum).ToString(format, CultureInfo.CurrentCulture) + " " + unitString, _dispatcher));
                }
                else
                {
                    // The band covers the key up to the key plus RangeIncrement in raw units; for
                    // example, key 10 with increment 5 gives "10 - 15" once converted.
                    double start = kvp.Key;
                    double end = kvp.Key + _styleMaker.RangeIncrement;

                    start = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(_units, start);
                    end = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(_units, end);

                    legendElements.Add(new LegendElement(kvp.Value,
                        start.ToString(format, CultureInfo.CurrentCulture) + " - " + end.ToString(format, CultureInfo.CurrentCulture) + " " + unitString, _dispatcher));
                }
            }
            // Reversed so the dictionary's last entry is shown at the top of the legend.
            legendElements.Reverse();
            // Replaces the whole collection instead of editing it, so bindings see one new list
            // per rebuild.
            LegendElements = new ReadOnlyCollection<LegendElement>(legendElements);
        }

        /// <summary>
        /// The screen message wraps this instance so the legend can be shown on screen.
        /// </summary>
        public override IScreenChangeMessage CreateScreenMessage() => new HeatMapLegendMessage(this);

        #endregion Methods
    }
}
