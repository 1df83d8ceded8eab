/*
 * Builds the colour legend for a spatial map and supplies the screen message that shows it. The
 * constructor stores the grid provider and dispatcher, notes whether the map context has a
 * sub-map, and builds the legend at once. CreateLegend can be called again to rebuild the legend
 * from the provider's current attribute and the map context. Each entry pairs a SpatialStyleMaker
 * colour with one of the static descriptions.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ELBELIA.Alta.Spatial
{
    public sealed class DefaultSpatialLegendViewModel : SpatialLegendViewModel<SpatialLegendMessage>
    {
        public static string CombineObservationDescription = Resource.DefaultSpatialLegendViewModel_CombineObservationDescription_Observation_Notes;
        public static string FillerDataDescription = Resource.DefaultSpatialLegendViewModel_FillerDataDescription_Filler_row;
        public static string GrainGageDataDescription = Resource.DefaultSpatialLegendViewModel_GrainGageDataDescription_GrainGage_data;
        public static string OutsideSubmapDescription = Resource.DefaultSpatialLegendViewModel_OutsideSubmapDescription_Outside_submap;
        public static string QuickNotesDescription = Resource.DefaultSpatialLegendViewModel_QuickNotesDescription_Quick_Notes;
        private readonly bool _isSubMap;
        private readonly GridSpatial _spatialProvider;
        private readonly IAsyncDispatcher _dispatcher;

        /// <summary>
        /// spatialProvider may be null, which CreateLegend treats like an unset attribute, while a
        /// null dispatcher throws.
        /// </summary>
        public DefaultSpatialLegendViewModel(GridSpatial spatialProvider, MapProjectContext mapContext, IAsyncDispatcher dispatcher) : base(mapContext)
        {
            ArgumentNullException.ThrowIfNull(mapContext, nameof(mapContext));

            _spatialProvider = spatialProvider;
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            // The flag is captured once here, and CreateLegend reads it instead of checking
            // SubMapContext again.
            _isSubMap = mapContext.SubMapContext is not null;
            CreateLegend();
        }

        /// <summary>
        /// Entries are appended in a fixed order: attribute entries, then the filler entry for
        /// four-row maps, then the outside-submap entry. An Identifier attribute on a four-row
        /// sub-map yields five entries, and a Trait on an ordinary map with no sub-map yields one.
        /// </summary>
        public override void CreateLegend()
        {
            List<LegendElement> legendItems = new List<LegendElement>();
            // A missing provider, a missing attribute or an Identifier all get the three source
            // entries. A Trait gets only the combined-observation entry, and any other attribute
            // type gets none from this block.
            if (_spatialProvider?.CurrentAttribute is null || _spatialProvider.CurrentAttribute is Identifier)
            {
                legendItems.Add(new LegendElement(SpatialStyleMaker.GrainGageDataOnlyColor, GrainGageDataDescription, _dispatcher));
                legendItems.Add(new LegendElement(SpatialStyleMaker.CombineObservationsOnlyColor, CombineObservationDescription, _dispatcher));
                legendItems.Add(new LegendElement(SpatialStyleMaker.QuickNoteOnlyColor, QuickNotesDescription, _dispatcher));

            }
            else if (_spatialProvider.CurrentAttribute is Trait)
            {
                legendItems.Add(new LegendElement(SpatialStyleMaker.CombineObservationsOnlyColor, CombineObservationDescription, _dispatcher));
            }

            if (MapContext.MapType == MapType.FourRow)
            {
                legendItems.Add(new LegendElement(SpatialStyleMaker.FillerOnlyColor, FillerDataDescription, _dispatcher));
            }

            if (_isSubMap)
            {
                legendItems.Add(new LegendElement(SpatialStyleMaker.OutsideSubMapColor, OutsideSubmapDescription, _dispatcher));
            }

            // The whole list is replaced, so each rebuild assigns a new read-only collection.
            LegendElements = new ReadOnlyCollection<LegendElement>(legendItems);
        }

        public override IScreenChangeMessage CreateScreenMessage()
        {
            return new SpatialLegendMessage(this);
        }
    }
}
