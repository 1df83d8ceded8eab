/*
 * Reads and writes plot records, per-plot trait data, sub-map and field-region records, templates
 * and a set of named map and GNSS settings in the synchronizable record store. Records are found
 * by ids that MirusTemplate builds from range and row, or from plot key and repetitive id. Only
 * the sub-map sequence query searches by trait filters instead of looking up an id. Writes go
 * through WrapInTransaction or WrapWithInvalidOperationRetry, each given a factory for its failure
 * message. Most save methods then raise a change event once the write call has returned, and the
 * getters fall back to defaults when a setting is absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core.Units;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Logic;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.Gis.Geometry;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ELBELIA.Devices;
using DorneBex.WebApi.Shared;
using DorneBex.DataSync.IO;



namespace ELBELIA.Alta.Storage.DataSync;
public partial class GeoMapStorage : SynchronizableDataStorage, ICloudMapStorage
{
    /// <summary>
    /// Finds every plot inside the sub-map, takes each plot's data record with the highest
    /// repetitive id, and reads that record's sequence number for the given navigation order. For
    /// example, plots whose latest numbers are 5, none, 3 and 5 give [3, 5]: missing numbers are
    /// dropped, duplicates removed and the rest sorted ascending.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetLatestSequenceNumbersForSubMap(
        SubMapInfo subMapInfo,
        NavigationOrder navigationOrder)
    {
        // Create a record query that will retrieve any Plot record where the range and row are between the starting
        // and ending positions for the sub-map.
        RecordQuery recordQuery = new()
        {
            RecordTypeFilters = new[]
            {
                MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.Plot)
            },
            TraitFilters = new[]
            {
                new TraitFilter(MirusTemplate.GetTemplateTraitId(MirusTemplate.TemplateRecordTypeTrait.Range),
                    subMapInfo.StartPlotPosition.Range)
                {
                    // All four filters are joined with And, so both ends of the rectangle are
                    // inclusive; a start of (2,1) and an end of (4,3) matches ranges 2 to 4 and
                    // rows 1 to 3.
                    Comparison = Comparison.GreaterThanOrEqual,
                    ChainLogic = LogicOperator.And
                },
                new TraitFilter(MirusTemplate.GetTemplateTraitId(MirusTemplate.TemplateRecordTypeTrait.Range),
                    subMapInfo.EndPlotPosition.Range)
                {
                    Comparison = Comparison.LessThanOrEqual,
                    ChainLogic = LogicOperator.And
                },
                new TraitFilter(MirusTemplate.GetTemplateTraitId(MirusTemplate.TemplateRecordTypeTrait.Row),
                    subMapInfo.StartPlotPosition.Row)
                {
                    Comparison = Comparison.GreaterThanOrEqual,
                    ChainLogic = LogicOperator.And
                },
                new TraitFilter(MirusTemplate.GetTemplateTraitId(MirusTemplate.TemplateRecordTypeTrait.Row),
                    subMapInfo.EndPlotPosition.Row)
                {
                    Comparison = Comparison.LessThanOrEqual,
                    ChainLogic = LogicOperator.And
                }
            }
        };

        // Return all the child PlotDataRecords for each possible plot
        ICollection<IReadOnlyList<Record>> plotDataRecords = await (await SearchRecords(recordQuery).ConfigureAwait(false))
            .ToAsyncEnumerable().SelectAwait(async plotRecord =>
            {
                // One search is issued per plot, and SelectAwait awaits them one after another, so
                // the cost grows with the number of plots in the sub-map.
                RecordQuery plotDataQuery = new()
                {
                    RecordId = plotRecord.Id,
                    RecordTypeFilters =
                    [
                        MirusTemplate.GetRecordTypeId(MirusTemplate.TemplateRecordType.PlotData)
                    ]
                };
                return await SearchRecords(plotDataQuery).ConfigureAwait(false);
            }).ToListAsync().ConfigureAwait(false);

        // From the child records, select the plot data record with the latest repetitive id.
        // From that plot data, get the sequence number.
        var sequenceNumbers = plotDataRecords.Select((IReadOnlyList<Record> plotDataRecords) =>
            {
                // For a plot with no data records MaxBy returns null, and the OfType filter below
                // removes it.
                return plotDataRecords.MaxBy((Record record) =>
                {
                    return record.GetRepetitiveIdValue();
                });
            })
            .OfType<Record>()
            .Select((Record record) =>
            {
                // A data record can lack a sequence number for this order; NotNull drops those
                // before Distinct.
                return record.GetSequenceNumber(navigationOrder);
            }).NotNull().Distinct().ToList();
        sequenceNumbers.Sort();
        return sequenceNumbers;
    }

    /// <summary>
    /// Returns null both for the none identifier and when no sub-map info record is stored;
    /// otherwise it converts the stored record.
    /// </summary>
    public async Task<SubMapInfo> GetSubMapInfo(SubMapIdentifier subMapIdentifier)
    {
        if (subMapIdentifier.IsNone)
        {
            return null;
        }
        // The record id is derived from the identifier's string form.
        if (await LookupAsync<Record>(MirusTemplate.GetSubMapInfoRecordId((string)subMapIdentifier))
                .ConfigureAwait(false) is not { } subMapRecord)
        {
            return null;
        }
        return subMapRecord.ToSubMapInfo(_logger);
    }

    /// <summary>
    /// Combines the named template setting with the full trait list. The traits are loaded even
    /// when no template setting exists, in which case the result is null.
    /// </summary>
    public async Task<ELBELIA.Alta.Map.Template> GetTemplate(string templateName)
    {
        InternalTemplate template = await GetSetting<InternalTemplate>("Templates", templateName).ConfigureAwait(false);
        List<ELBELIA.Alta.Map.Trait> traits = (await GetAllTraits().ConfigureAwait(false)).ToList();
        return template?.ToTemplate(traits, _logger);
    }

    /// <summary>
    /// An empty note counts the same as no note.
    /// </summary>
    public async Task<bool> HasQuickNote(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        var note = await GetQuickNote(plotKey, repetitiveId).ConfigureAwait(false);
        return !string.IsNullOrEmpty(note);
    }
    /// <summary>
    /// Updates the plot record at the plot's range and row if one exists, otherwise inserts a new
    /// one. The lookup happens inside the retried delegate, so each attempt re-checks whether the
    /// record exists. PlotSaved is raised after the wrapped call returns.
    /// </summary>
    public async Task SavePlot(Plot plot)
    {
        await WrapWithInvalidOperationRetry(async () =>
        {
            var recordId = MirusTemplate.GetPlotRecordId(plot.Key.PlotRange, plot.Key.PlotRow);
            var existingRecord = await LookupAsync<Record>(recordId).ConfigureAwait(false);
            if (existingRecord != null)
            {
                Record updatedRecord =
                    await existingRecord.Update(plot, Template).ConfigureAwait(false);
                await Update(updatedRecord).ConfigureAwait(false);
            }
            else
            {
                Record newRecord = await plot.ToRecord(Template).ConfigureAwait(false);
                await Insert(newRecord).ConfigureAwait(false);
            }
        }, () =>
        {
            return "Saving the plot failed";
        }).ConfigureAwait(false);
        await PlotSaved.InvokeAsync(this, new PlotSavedEventArgs(plot)).ConfigureAwait(false);
    }

    /// <summary>
    /// Materializes the input once so that the save pass and the event pass see the same plots.
    /// </summary>
    public async Task SavePlots(IEnumerable<Plot> plots, Action progressHandler)
    {
        var enumeratedPlots = plots.ToList();
        // A single plot is routed to SavePlot, which uses the retry wrapper instead of a
        // transaction. An empty list still goes through the transaction branch, saving nothing and
        // raising no events.
        if (enumeratedPlots.Count == 1)
        {
            // If there is really one plot, there is no need to start a
            // transaction and grab that lock.
            await SavePlot(enumeratedPlots[0]).ConfigureAwait(false);
        }
        else
        {
            await WrapInTransaction(async () =>
            {
                // Applies the same update-or-insert rule as SavePlot, but all plots share one
                // transaction.
                await enumeratedPlots.ForEachAsync(async (Plot plot) =>
                {
                    var recordId = MirusTemplate.GetPlotRecordId(plot.Key.PlotRange, plot.Key.PlotRow);
                    if (await LookupAsync<Record>(recordId).ConfigureAwait(false) is { } existingRecord)
                    {
                        Record updatedRecord = await existingRecord
                            .Update(plot, Template)
                            .ConfigureAwait(false);
                        await Update(updatedRecord).ConfigureAwait(false);
                    }
                    else
                    {
                        Record newRecord = await plot.ToRecord(Template).ConfigureAwait(false);
                        await Insert(newRecord).ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);
            }, () =>
            {
                return "Saving plots failed";
            }).ConfigureAwait(false);
            // Events are raised only after the whole transaction call has returned, one per plot.
            await enumeratedPlots.ForEachAsync(async (Plot plot) =>
            {
                await PlotSaved.InvokeAsync(this, new PlotSavedEventArgs(plot)).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The note is stored as plot data keyed by the QuickNote trait, the repetitive id and the
    /// plot. QuickNoteChanged is raised after the save.
    /// </summary>
    public async Task SaveQuickNote(string note, PlotKey plotKey, RepetitiveId repetitiveId)
    {
        await SavePlotData(note, new TraitDataKey(MirusTemplate.GetTemplateRecordTypeTraitId(MirusTemplate.TemplateRecordTypeTrait.QuickNote), repetitiveId, plotKey)).ConfigureAwait(false);
        await QuickNoteChanged.InvokeAsync(this, new QuickNoteChangedEventArgs(plotKey, note, repetitiveId)).ConfigureAwait(false);
    }

    /// <summary>
    /// The record is built inside the transaction; when ToRecord returns null, nothing is written.
    /// </summary>
    public Task SaveSubMapInfo(SubMapInfo subMapInfo)
    {
        return WrapInTransaction(async () =>
        {
            var record = await subMapInfo.ToRecord(Template).ConfigureAwait(false);
            await (record is null ? Task.CompletedTask : this.Upsert(record)).ConfigureAwait(false);
        }, () =>
        {
            return "Saving the sub-map info failed";
        });
    }

    public async Task SaveTemplate(ELBELIA.Alta.Map.Template template)
    {
        // The previous template is read before saving so that the event can carry both the old and
        // the new version. When none existed, the new template is passed as both.
        ELBELIA.Alta.Map.Template previousTemplate = await GetTemplate(template.Name).ConfigureAwait(false);
        await WrapInTransaction(() =>
        {
            return SaveSettingAsync("Templates", template.Name, template.ToInternalTemplate());
        }, () =>
        {
            return "Saving the template failed";
        }).ConfigureAwait(false);
        await TemplateChanged.InvokeAsync(this, new TemplateChangedEventArgs(template, previousTemplate ?? template)).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the observer as plot data under the Observer trait; unlike the quick note, no event
    /// is raised.
    /// </summary>
    public Task SetObserverForPlot(PlotKey plotKey, int observer, RepetitiveId repetitiveId)
    {
        return SavePlotData(observer, new TraitDataKey(MirusTemplate.GetTemplateRecordTypeTraitId(
            MirusTemplate.TemplateRecordTypeTrait.Observer), repetitiveId, plotKey));
    }

    /// <summary>
    /// Assigns the plot the next sequence number for the order. For example, if the last number is
    /// 7, the plot gets 8, and 8 also becomes the stored current number. The per-plot value and the
    /// current-number setting are written by separate calls, the setting in its own transaction.
    /// </summary>
    public async Task<int> SetSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder, RepetitiveId repetitiveId)
    {
        int lastSequenceNumber = await GetLastSequenceNumber(navigationOrder).ConfigureAwait(false);
        var newSequenceNumber = lastSequenceNumber + 1;
        switch (navigationOrder)
        {
            case NavigationOrder.NoteTaking:
                await SaveNoteTakingSequenceNumber(plotKey, newSequenceNumber, repetitiveId).ConfigureAwait(false);
                await WrapInTransaction(() =>
                {
                    return SaveSettingAsync("CurrentNoteTakingSequenceNumber", null, newSequenceNumber);
                }, () =>
                {
                    return "Saving the last note taking sequence number setting failed";
                }).ConfigureAwait(false);
                break;
            case NavigationOrder.Harvest:
                await SaveHarvestSequenceNumber(plotKey, newSequenceNumber, repetitiveId).ConfigureAwait(false);
                await WrapInTransaction(() =>
                {
                    return SaveSettingAsync("CurrentHarvestSequenceNumber", null, newSequenceNumber);
                }, () =>
                {
                    return "Saving the last harvest sequence number setting failed";
                }).ConfigureAwait(false);
                break;
            default:
                // Every order other than NoteTaking and Harvest lands here before this method
                // writes anything.
                throw new ArgumentOutOfRangeException("navigationOrder");
        }
        await SequenceNumberChanged.InvokeAsync(this, new SequenceNumberChangedEventArgs(plotKey, navigationOrder)).ConfigureAwait(false);
        return newSequenceNumber;
    }

    /// <summary>
    /// Stores the map info as an object setting, then raises MapInfoUpdated.
    /// </summary>
    public async Task UpdateMapInfo(MapInfo mapInfo)
    {
        await WrapInTransaction(() =>
        {
            return SaveSettingAsync("MapInfo", null, mapInfo);
        }, () =>
        {
            return "Saving the map info failed";
        }).ConfigureAwait(false);
        await MapInfoUpdated.InvokeAsync(this, new MapInfoUpdatedEventArgs(mapInfo)).ConfigureAwait(false);
    }

    public async Task DeleteFieldRegion(FieldRegion fieldRegion)
    {
        int startPlotRange = fieldRegion.StartPlot.Range;
        int startPlotRow = fieldRegion.StartPlot.Row;
        // Ends are inclusive: a region starting at range 3 and 4 ranges deep ends at range 6, and
        // the row end works the same way with RowsWide.
        int endPlotRange = fieldRegion.StartPlot.Range + fieldRegion.Size.RangesDeep - 1;
        int endPlotRow = fieldRegion.StartPlot.Row + fieldRegion.Size.RowsWide - 1;
        if (await LookupAsync<Record>(MirusTemplate.GetFieldRegionRecordId(new PlotPosition(startPlotRange, startPlotRow), new PlotPosition(endPlotRange, endPlotRow)))
                .ConfigureAwait(false) is not { } record)
        {
            /// <summary>
            /// A region with no stored record is ignored silently.
            /// </summary>
            return;
        }
        await WrapInTransaction(() =>
        {
            return Delete(record);
        }, () =>
        {
            return "Deleting the field region failed";
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts the region to a record with the current template and upserts it within a
    /// transaction.
    /// </summary>
    public Task SaveFieldRegion(FieldRegion fieldRegion)
    {
        return WrapInTransaction(async () =>
        {
            await this.Upsert(await fieldRegion.ToRecord(Template).ConfigureAwait(false)).ConfigureAwait(false);
        }, () =>
        {
            return "Saving the field region failed";
        });
    }

    /// <summary>
    /// Reads the first value of the PlotPolygon trait as a JSON geospatial value and keeps only the
    /// first ring of the deserialized polygon, cast to 2D points.
    /// </summary>
    public async Task<Polygon2D> GetAsPlantedPlotPolygon(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        if (await LookupAsync<Record>(MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId))
                .ConfigureAwait(false) is not { } record)
        {
            /// <summary>
            /// Returns null when no plot data record exists for this plot and repetitive id.
            /// </summary>
            return null;
        }
        var serializedPolygon = record.GetCleanTraitData(MirusTemplate.TemplateRecordTypeTrait.PlotPolygon)
            ?.GetValues().FirstOrDefault()
            ?.ToString();
        // A missing trait value becomes an empty string, which Json.NET deserializes to null, so
        // the method then returns null.
        Polygon3D polygon3D = JsonConvert.DeserializeObject<GeospatialValue>(serializedPolygon ?? string.Empty)
            ?.DeserializePolygon();
        return polygon3D is null
            ? null
            : new Polygon2D(polygon3D.Rings.First().Cast<Point2D>().ToList());
    }

    /// <summary>
    /// Reads back the JSON that SaveDrivenTracks writes.
    /// </summary>
    public Task<List<List<Point2D>>> GetDrivenTracks()
    {
        return TryGetSetting<List<List<Point2D>>>("DrivenTracks");
    }

    /// <summary>
    /// Returns false when the setting is absent or its stored value converts to null.
    /// </summary>
    public async Task<bool> GetHarvestAbLineCaptureFlag()
    {
        if (await HasSetting("HarvestCaptureAbLine").ConfigureAwait(false) &&
            await GetSetting<bool?>("HarvestCaptureAbLine", NullableBoolConverter).ConfigureAwait(false) is
                { } value)
        {
            return value;
        }
        return false;
    }

    public Task<Point2D> GetOriginalCapturedAPoint()
    {
        return TryGetSetting<Point2D>("OriginalA");
    }

    public Task<Point2D> GetOriginalCapturedBPoint()
    {
        return TryGetSetting<Point2D>("OriginalB");
    }

    /// <summary>
    /// Plot width is stored in centimeters and alley length in millimeters, and both are converted
    /// to meters; plot length is passed through as stored. For example, 76 cm becomes 0.76 m and
    /// 900 mm becomes 0.9 m. Rows per plot falls back to DefaultRowsPerPlot when it is unset.
    /// </summary>
    public async Task<PlotDimension> GetPlotDimensions()
    {
        MapInfo mapInfo = await GetMapInfo().ConfigureAwait(false);
        var rowsPerPlot = (await GetRowsPerPlot().ConfigureAwait(false)) ?? DefaultRowsPerPlot;
        var plotWidth = UnitConverter.ConvertValue(mapInfo.PlotWidth, Unit.Centimeters, Unit.Meter);
        var mapInfoPlotLength = mapInfo.PlotLength;
        var alleyLength = UnitConverter.ConvertValue(mapInfo.AlleyLength, Unit.Millimeter, Unit.Meter);
        return new PlotDimension(rowsPerPlot, plotWidth, mapInfoPlotLength, alleyLength);
    }

    public Task<int?> GetRowsPerPlot()
    {
        return TryGetSetting<int?>("RowsPerPlot");
    }

    /// <summary>
    /// Default values are returned both when the setting is absent and when it is stored empty;
    /// otherwise the stored JSON is deserialized.
    /// </summary>
    public async Task<ELBELIA.Gnss.Plugin.StackedPlotsConfiguration> GetStackedPlotsConfiguration()
    {
        if (!await HasSetting("StackedPlots").ConfigureAwait(false))
        {
            return new ELBELIA.Gnss.Plugin.StackedPlotsConfiguration(DefaultHasStackedPlots, DefaultPlotsPerStack, DefaultStackAlleyLength);
        }
        var serializedConfiguration = await GetSetting("StackedPlots", (string s) => s).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(serializedConfiguration))
        {
            return JsonConvert.DeserializeObject<ELBELIA.Gnss.Plugin.StackedPlotsConfiguration>(serializedConfiguration);
        }
        return new ELBELIA.Gnss.Plugin.StackedPlotsConfiguration(DefaultHasStackedPlots, DefaultPlotsPerStack, DefaultStackAlleyLength);
    }

    /// <summary>
    /// True if any field region exists, or if either the ABLines or the ABLine setting is present.
    /// Field regions are checked first.
    /// </summary>
    public async Task<bool> HasABLines()
    {
        IReadOnlyList<FieldRegion> fieldRegions = await GetFieldRegions().ConfigureAwait(false);
        return fieldRegions.Any() || await HasSetting("ABLines").ConfigureAwait(false) || await HasSetting("ABLine").ConfigureAwait(false);
    }

    /// <summary>
    /// Each AB line becomes a field region saved in its own transaction, not one transaction for
    /// the whole array.
    /// </summary>
    public async Task SaveABLines(FieldABLine[] abLines, PlotDimension plotDimensions)
    {
        foreach (FieldABLine abLine in abLines)
        {
            await SaveFieldRegion(new FieldRegion(abLine, plotDimensions)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The tracks are serialized with TrackContractResolverInstance before the transaction starts
    /// and stored as a string.
    /// </summary>
    public Task SaveDrivenTracks(List<List<Point2D>> points)
    {
        var serializedPoints = JsonConvert.SerializeObject(points, new JsonSerializerSettings
        {
            ContractResolver = TrackContractResolverInstance
        });
        return WrapInTransaction(() =>
        {
            return SaveSetting("DrivenTracks", serializedPoints);
        }, () =>
        {
            return "Saving driven track points setting failed";
        });
    }

    /// <summary>
    /// Stored as the text that bool.ToString produces, which GetHarvestAbLineCaptureFlag reads back
    /// through NullableBoolConverter.
    /// </summary>
    public Task SaveHarvestAbLineCaptureFlag(bool value)
    {
        return WrapInTransaction(() =>
        {
            return SaveSetting("HarvestCaptureAbLine", value.ToString());
        }, () =>
        {
            return "Saving the harvest ab line capture flag setting failed";
        });
    }

    /// <summary>
    /// Stored as JSON under OriginalA, the key GetOriginalCapturedAPoint reads.
    /// </summary>
    public Task SaveOriginalCapturedAPoint(Point2D aPoint)
    {
        return WrapInTransaction(() =>
        {
            return SaveSetting("OriginalA", JsonConvert.SerializeObject(aPoint));
        }, () =>
        {
            return "Saving the harvest ab line captured a point setting failed";
        });
    }

    /// <summary>
    /// Stored as JSON under OriginalB, the key GetOriginalCapturedBPoint reads.
    /// </summary>
    public Task SaveOriginalCapturedBPoint(Point2D bPoint)
    {
        return WrapInTransaction(() =>
        {
            return SaveSetting("OriginalB", JsonConvert.SerializeObject(bPoint));
        }, () =>
        {
            return "Saving the harvest ab line captured b point setting failed";
        });
    }

    /// <summary>
    /// Stored as text and read back by GetRowsPerPlot as a nullable int.
    /// </summary>
    public Task SaveRowsPerPlot(int rowsPerPlot)
    {
        return WrapInTransaction(() =>
        {
            return SaveSetting("RowsPerPlot", rowsPerPlot.ToString());
        }, () =>
        {
            return "Saving the rows per plot setting failed";
        });
    }

    /// <summary>
    /// Stored as JSON, which GetStackedPlotsConfiguration deserializes when present and non-empty.
    /// </summary>
    public Task SetStackedPlotsConfiguration(ELBELIA.Gnss.Plugin.StackedPlotsConfiguration stackedPlotsConfiguration)
    {
        return WrapInTransaction(() =>
        {
            return SaveSetting("StackedPlots", JsonConvert.SerializeObject(stackedPlotsConfiguration));
        }, () =>
        {
            return "Saving the stack plots configuration setting failed";
        });
    }
}
