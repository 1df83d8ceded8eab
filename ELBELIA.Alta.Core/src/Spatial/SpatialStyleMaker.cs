/*
 * Works out how a map plot should be drawn. GetPlotStyle asks the map storage whether a plot
 * counts as filler and whether it holds custom trait data, quick notes or grain gage data, and it
 * combines these answers into PlotStyle flags. GetSpatialStyle then matches that exact flag set to
 * a SpatialStyle made of a white text brush and one or more fill colors. All multi-color sets and
 * edited or filler variants come from three base theme colors. Edited sets are lightened and
 * filler sets are darkened, and each derived set is built lazily on first read and cached.
 */
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using DorneBex.Wpf;
using ELBELIA.Alta.Storage.Map;
using System.Windows.Media;

namespace ELBELIA.Alta.Spatial
{
  public static class SpatialStyleMaker
  {

    /// <summary>
    /// Text brush for every style GetSpatialStyle builds itself; only the default branch uses
    /// SpatialStyle.Default instead.
    /// </summary>
    private static readonly Brush LightTextBrush = Brushes.White;
    public static double TimeCheckingDataType = 0;
    public static double TimeGettingCustomData = 0;
    public static double TimeGettingGGData = 0;
    public static double TimeGettingQuickNoteData = 0;
    public static double TimeRetrievingPlot = 0;

    /// <summary>
    /// One of the three base colors, read from the theme once when the type initializes; the quick
    /// note and grain gage base colors below are set up the same way.
    /// </summary>
    public static Color CombineObservationsOnlyColor { get; } = MirusMaterialTheme.CombineObservationsBrush.Color;

    /// <summary>
    /// The `??=` builds the array on the first read and stores it, so later reads return the same
    /// array instance; writing into a returned array changes the colors of every later style that
    /// uses it.
    /// </summary>
    public static Color[] AllDataColor => _allDataColor ??= CreateAllDataColor();

    public static Color[] CombineObsAndGgDataColor => _combineObsAndGgDataColor ??= CreateCombineObsAndGgDataColor();

    public static Color[] CombineObsAndQuickNoteColor => _combineObsAndQuickNoteColor ??= CreateCombineObsAndQuickNoteColor();

    public static Color[] EditAllDataColor => _editedAllDataColor ??= CreateEditAllDataColor();

    public static Color[] EditedCombineObsAndGgDataColor => _editedCombineObsAndGgDataColor ??= CreateEditedCombineObsAndGgDataColor();

    public static Color[] EditedCombineObsAndQuickNoteColor => _editedCombineObsAndQuickNoteColor ??= CreateEditedCombineObsAndQuickNoteColor();

    /// <summary>
    /// Color is a struct, so the backing field is a `Color?` and null marks "not built yet" for
    /// `??=`.
    /// </summary>
    public static Color EditedCombineObservationOnlyColor => _editedCombineObservationOnlyColor ??= CreateEditedCombineObservationOnlyColor();

    public static Color EditedGrainGageDataOnlyColor => _editedGrainGageDataOnlyColor ??= CreateEditedGrainGageDataOnlyColor();

    public static Color[] EditedQuickNoteAndGgDataColor => _editedQuickNoteAndGgDataColor ??= CreateEditedQuickNoteAndGgDataColor();

    public static Color EditedQuickNoteOnlyColor => _editedQuickNoteOnlyColor ??= CreateEditedQuickNoteOnlyColor();

    public static Color[] FillerAllDataColor => _filledAllDataColors ??= CreateFillerAllDataColor();

    public static Color[] FillerCombineObsAndGgDataColor => _fillerCombineObsAndGgDataColor ??= CreateFillerCombineObsAndGgDataColor();

    public static Color[] FillerCombineObsAndQuickNoteColor => _fillerCombineObsAndQuickNoteColor ??= CreateFillerCombineObsAndQuickNoteColor();

    public static Color FillerCombineObservationOnlyColor => _fillerCombineObservationOnlyColor ??= CreateFillerCombineObservationOnlyColor();

    public static Color FillerGrainGageDataOnlyColor => _fillerGrainGageDataOnlyColor ??= CreateFillerGrainGageDataOnlyColor();

    /// <summary>
    /// Unlike its neighbours, this reads the theme brush on every access rather than caching a
    /// derived value.
    /// </summary>
    public static Color FillerOnlyColor => MirusMaterialTheme.FillerPlotBrush.Color;

    public static Color[] FillerQuickNoteAndGgDataColor => _fillerQuickNoteAndGgDataColor ??= CreateFillerQuickNoteAndGgDataColor();

    public static Color FillerQuickNoteOnlyColor => _fillerQuickNoteOnlyColor ??= CreateFillerQuickNoteOnlyColor();

    public static Color GrainGageDataOnlyColor { get; } = MirusMaterialTheme.GrainGageDataBrush.Color;

    public static Color OutsideSubMapColor => Colors.DarkGray;

    public static Color[] QuickNoteAndGgDataColor => _quickNoteAndGgDataColor ??= CreateQuickNoteAndGgDataColor();

    public static Color QuickNoteOnlyColor { get; } = MirusMaterialTheme.QuickNoteBrush.Color;

    /// <summary>
    /// Every filler variant goes through here, so changing 0.15 shifts all filler colors at once.
    /// </summary>
    public static Color DarkenColor(Color color)
    {
      return color.DarkenColorByAmount(0.15);
    }

    /// <summary>
    /// Returns None if storage is not loaded or if any step throws. searchRepetitiveTraits controls
    /// the today lookups for both custom traits and quick notes, while searchRepetitiveDatasources
    /// controls only the grain gage lookup. HasEdit is never set here.
    /// </summary>
    public static async Task<PlotStyle> GetPlotStyle(PlotKey plotKey, IMapStorageAccess storageManager, bool searchRepetitiveTraits = true, bool searchRepetitiveDatasources = true)
    {
      try
      {
        if (!storageManager.IsLoaded)
        {
          return PlotStyle.None;
        }

        PlotStyle style = PlotStyle.None;
        Plot plot = await storageManager.CachedStorage.GetPlot(plotKey);
        // Fixed to today's repetition; this is the second id tried when the None lookup finds
        // nothing.
        RepetitiveId repetitiveId = RepetitiveId.Today;
        // In four-row maps, even rows are filler by position alone. For example, row 4 gets
        // IsFiller whatever is stored, while row 3 is filler only if its stored status says so.
        if (storageManager.MapContext.MapType == MapType.FourRow)
        {
          if (plotKey.PlotRow % 2 == 0)
          {
            style |= PlotStyle.IsFiller;
          }
        }

        // GetPlot may yield null for a plot with no record; then only the four-row rule can mark
        // it filler.
        if (plot != null && plot.Status == PlotStatus.Filler)
        {
          style |= PlotStyle.IsFiller;
        }

        // The lookup without a repetitive id runs first, and today's lookup runs only when it
        // finds nothing and the caller allowed it, so each check costs at most two queries.
        var hasCombineObs = await storageManager.CachedStorage.HasCustomTraitData(plotKey, RepetitiveId.None);
        if (hasCombineObs)
        {
          style |= PlotStyle.HasCombineObservations;
        }
        else
        {
          if (searchRepetitiveTraits && await storageManager.CachedStorage.HasCustomTraitData(plotKey, repetitiveId))
          {
            style |= PlotStyle.HasCombineObservations;
          }
        }

        // Quick notes are gated by searchRepetitiveTraits, not by the datasource flag.
        var hasQnote = await storageManager.CachedStorage.HasQuickNote(plotKey, RepetitiveId.None);
        if (hasQnote)
        {
          style |= PlotStyle.HasQuickNoteData;
        }
        else
        {
          if (searchRepetitiveTraits && await storageManager.CachedStorage.HasQuickNote(plotKey, repetitiveId))
          {
            style |= PlotStyle.HasQuickNoteData;
          }
        }

        // Grain gage data is the only check gated by searchRepetitiveDatasources.
        var hasGg = await storageManager.CachedStorage.HasAnyGrainGageData(plotKey, RepetitiveId.None);
        if (hasGg)
        {
          style |= PlotStyle.HasGrainGageData;
        }
        else
        {
          if (searchRepetitiveDatasources && await storageManager.CachedStorage.HasAnyGrainGageData(plotKey, repetitiveId))
          {
            style |= PlotStyle.HasGrainGageData;
          }
        }

        // Runs the custom trait check again. Because `|=` sets a bit that may already be present,
        // style only changes if storage answers differently than it did above.
        var hasCombineObsSecondTime = await storageManager.CachedStorage.HasCustomTraitData(plotKey, RepetitiveId.None);
        if (hasCombineObsSecondTime)
        {
          style |= PlotStyle.HasCombineObservations;
        }
        else
        {
          if (searchRepetitiveTraits && await storageManager.CachedStorage.HasCustomTraitData(plotKey, repetitiveId))
          {
            style |= PlotStyle.HasCombineObservations;
          }
        }

        // Same repeat for quick notes, under the same rule.
        var hasQnote2 = await storageManager.CachedStorage.HasQuickNote(plotKey, RepetitiveId.None);
        if (hasQnote2)
        {
          style |= PlotStyle.HasQuickNoteData;
        }
        else
        {
          if (searchRepetitiveTraits && await storageManager.CachedStorage.HasQuickNote(plotKey, repetitiveId))
          {
            style |= PlotStyle.HasQuickNoteData;
          }
        }

        // The result holds any mix of IsFiller and the three data flags, and never HasEdit.
        return style;
      }
      catch
      {
        // Every failure, including an awaited storage call that throws, collapses to None, so
        // callers see such plots the same as plots without data.
        return PlotStyle.None;
      }
    }

    /// <summary>
    /// Matches only whole flag sets, never subsets. For example, HasGrainGageData |
    /// HasQuickNoteData | IsFiller gives the two darkened colors in FillerQuickNoteAndGgDataColor.
    /// A set holding both HasEdit and IsFiller, HasEdit alone, or any flag not listed falls to
    /// SpatialStyle.Default.
    /// </summary>
    public static SpatialStyle GetSpatialStyle(PlotStyle plotStyle)
    {
      SpatialStyle style;
      switch (plotStyle)
      {
        // Each case label is a distinct constant, so the order of the cases does not change which
        // one is picked.
        case PlotStyle.HasGrainGageData | PlotStyle.HasQuickNoteData | PlotStyle.HasCombineObservations | PlotStyle.IsFiller:
          style = new SpatialStyle(LightTextBrush, FillerAllDataColor);
          break;
        // Edited variants are reached only when a caller adds HasEdit to a PlotStyle before
        // calling.
        case PlotStyle.HasGrainGageData | PlotStyle.HasQuickNoteData | PlotStyle.HasCombineObservations | PlotStyle.HasEdit:
          style = new SpatialStyle(LightTextBrush, EditAllDataColor);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.HasQuickNoteData | PlotStyle.HasCombineObservations:
          style = new SpatialStyle(LightTextBrush, AllDataColor);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.HasCombineObservations | PlotStyle.HasEdit:
          style = new SpatialStyle(LightTextBrush, EditedCombineObsAndGgDataColor);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.HasQuickNoteData | PlotStyle.HasEdit:
          style = new SpatialStyle(LightTextBrush, EditedQuickNoteAndGgDataColor);
          break;
        case PlotStyle.HasQuickNoteData | PlotStyle.HasCombineObservations | PlotStyle.HasEdit:
          style = new SpatialStyle(LightTextBrush, EditedCombineObsAndQuickNoteColor);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.HasCombineObservations | PlotStyle.IsFiller:
          style = new SpatialStyle(LightTextBrush, FillerCombineObsAndGgDataColor);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.HasQuickNoteData | PlotStyle.IsFiller:
          style = new SpatialStyle(LightTextBrush, FillerQuickNoteAndGgDataColor);
          break;
        case PlotStyle.HasQuickNoteData | PlotStyle.HasCombineObservations | PlotStyle.IsFiller:
          style = new SpatialStyle(LightTextBrush, FillerCombineObsAndQuickNoteColor);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.HasCombineObservations:
          style = new SpatialStyle(LightTextBrush, CombineObsAndGgDataColor);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.HasQuickNoteData:
          style = new SpatialStyle(LightTextBrush, QuickNoteAndGgDataColor);
          break;
        case PlotStyle.HasQuickNoteData | PlotStyle.HasCombineObservations:
          style = new SpatialStyle(LightTextBrush, CombineObsAndQuickNoteColor);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.HasEdit:
          // Single-color cases build a new one-element array on each call, unlike the cached
          // multi-color arrays.
          style = new SpatialStyle(LightTextBrush, [EditedGrainGageDataOnlyColor]);
          break;
        case PlotStyle.HasGrainGageData | PlotStyle.IsFiller:
          style = new SpatialStyle(LightTextBrush, [FillerGrainGageDataOnlyColor]);
          break;
        case PlotStyle.HasQuickNoteData | PlotStyle.HasEdit:
          style = new SpatialStyle(LightTextBrush, [EditedQuickNoteOnlyColor]);
          break;
        case PlotStyle.HasQuickNoteData | PlotStyle.IsFiller:
          style = new SpatialStyle(LightTextBrush, [FillerQuickNoteOnlyColor]);
          break;
        case PlotStyle.HasCombineObservations | PlotStyle.HasEdit:
          style = new SpatialStyle(LightTextBrush, [EditedCombineObservationOnlyColor]);
          break;
        case PlotStyle.HasCombineObservations | PlotStyle.IsFiller:
          style = new SpatialStyle(LightTextBrush, [FillerCombineObservationOnlyColor]);
          break;
        case PlotStyle.HasGrainGageData:
          style = new SpatialStyle(LightTextBrush, [GrainGageDataOnlyColor]);
          break;
        case PlotStyle.HasCombineObservations:
          style = new SpatialStyle(LightTextBrush, [CombineObservationsOnlyColor]);
          break;
        case PlotStyle.HasQuickNoteData:
          style = new SpatialStyle(LightTextBrush, [QuickNoteOnlyColor]);
          break;
        // A filler plot with no data still gets a colored fill, unlike None, which gets the
        // default style.
        case PlotStyle.IsFiller:
          style = new SpatialStyle(LightTextBrush, [FillerOnlyColor]);
          break;
        default:
          style = SpatialStyle.Default;
          break;
      }

      return style;
    }

    /// <summary>
    /// Lazy caches behind the properties above, null until first read. There is no locking, so two
    /// first reads at the same moment may both build a value; both builds give equal colors.
    /// </summary>
    private static Color[] _allDataColor;
    private static Color[] _combineObsAndGgDataColor;
    private static Color[] _combineObsAndQuickNoteColor;
    private static Color[] _editedAllDataColor;
    private static Color[] _editedCombineObsAndGgDataColor;
    private static Color[] _editedCombineObsAndQuickNoteColor;
    private static Color? _editedCombineObservationOnlyColor;
    private static Color? _editedGrainGageDataOnlyColor;
    private static Color[] _editedQuickNoteAndGgDataColor;
    private static Color? _editedQuickNoteOnlyColor;
    private static Color[] _filledAllDataColors;
    private static Color[] _fillerCombineObsAndGgDataColor;
    private static Color[] _fillerCombineObsAndQuickNoteColor;
    private static Color? _fillerCombineObservationOnlyColor;
    private static Color? _fillerGrainGageDataOnlyColor;
    private static Color[] _fillerQuickNoteAndGgDataColor;
    private static Color? _fillerQuickNoteOnlyColor;
    private static Color[] _quickNoteAndGgDataColor;

    /// <summary>
    /// Multi-color sets keep a fixed order: quick note, then custom trait observations, then grain
    /// gage. Any color that is absent is skipped.
    /// </summary>
    private static Color[] CreateAllDataColor()
    {
      return [QuickNoteOnlyColor, CombineObservationsOnlyColor, GrainGageDataOnlyColor];
    }

    private static Color[] CreateCombineObsAndGgDataColor()
    {
      return [CombineObservationsOnlyColor, GrainGageDataOnlyColor];
    }

    private static Color[] CreateCombineObsAndQuickNoteColor()
    {
      return [QuickNoteOnlyColor, CombineObservationsOnlyColor];
    }

    /// <summary>
    /// Edited sets apply LightenColor to each base color, in the same order as the plain set.
    /// </summary>
    private static Color[] CreateEditAllDataColor()
    {
      return [QuickNoteOnlyColor.LightenColor(), CombineObservationsOnlyColor.LightenColor(), GrainGageDataOnlyColor.LightenColor()];
    }

    private static Color[] CreateEditedCombineObsAndGgDataColor()
    {
      return [CombineObservationsOnlyColor.LightenColor(), GrainGageDataOnlyColor.LightenColor()];
    }

    private static Color[] CreateEditedCombineObsAndQuickNoteColor()
    {
      return [QuickNoteOnlyColor.LightenColor(), CombineObservationsOnlyColor.LightenColor()];
    }

    /// <summary>
    /// Single-color edited values return a bare Color that GetSpatialStyle wraps in an array.
    /// </summary>
    private static Color CreateEditedCombineObservationOnlyColor()
    {
      return CombineObservationsOnlyColor.LightenColor();
    }

    private static Color CreateEditedGrainGageDataOnlyColor()
    {
      return GrainGageDataOnlyColor.LightenColor();
    }

    private static Color[] CreateEditedQuickNoteAndGgDataColor()
    {
      return [QuickNoteOnlyColor.LightenColor(), GrainGageDataOnlyColor.LightenColor()];
    }

    private static Color CreateEditedQuickNoteOnlyColor()
    {
      return QuickNoteOnlyColor.LightenColor();
    }

    /// <summary>
    /// Filler sets darken each base color by 0.15 through DarkenColor, in the same order as the
    /// plain sets.
    /// </summary>
    private static Color[] CreateFillerAllDataColor()
    {
      return [DarkenColor(QuickNoteOnlyColor), DarkenColor(CombineObservationsOnlyColor), DarkenColor(GrainGageDataOnlyColor)];
    }

    private static Color[] CreateFillerCombineObsAndGgDataColor()
    {
      return [DarkenColor(CombineObservationsOnlyColor), DarkenColor(GrainGageDataOnlyColor)];
    }

    private static Color[] CreateFillerCombineObsAndQuickNoteColor()
    {
      return [DarkenColor(QuickNoteOnlyColor), DarkenColor(CombineObservationsOnlyColor)];
    }

    /// <summary>
    /// Darkened base color for a filler plot that has only custom trait observations.
    /// </summary>
    private static Color CreateFillerCombineObservationOnlyColor()
    {
      return DarkenColor(CombineObservationsOnlyColor);
    }

    private static Color CreateFillerGrainGageDataOnlyColor()
    {
      return DarkenColor(GrainGageDataOnlyColor);
    }

    private static Color[] CreateFillerQuickNoteAndGgDataColor()
    {
      return [DarkenColor(QuickNoteOnlyColor), DarkenColor(GrainGageDataOnlyColor)];
    }

    private static Color CreateFillerQuickNoteOnlyColor()
    {
      return DarkenColor(QuickNoteOnlyColor);
    }

    /// <summary>
    /// Plain pair for quick notes plus grain gage, with no lightening or darkening.
    /// </summary>
    private static Color[] CreateQuickNoteAndGgDataColor()
    {
      return [QuickNoteOnlyColor, GrainGageDataOnlyColor];
    }
  }
}
