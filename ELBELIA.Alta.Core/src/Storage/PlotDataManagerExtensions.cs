/*
 * Turns trait values into typed writes on map storage at plot, cycle or sub-cycle level. The
 * IMapProjectManager overloads only forward to MapAccess.CachedStorage, and the IMapStorage
 * overloads do the work. Bulk overloads hand the whole batch to the storage when it implements
 * IGeoMapStorage, and otherwise save each TraitData on its own, switching on its DataType.
 * Property overloads take a raw device-property value plus a Trait, pick a RepetitiveId, convert
 * the value to the trait's DataType and build a TraitDataKey from trait name, RepetitiveId and
 * plot. A failed single write is logged and swallowed, so the returned task still completes
 * normally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;

using DorneBex.Gis;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Storage
{
    /// <summary>
    /// Stateless extension methods; every save path ends in one of the typed IMapStorage
    /// SavePlotData, SaveCycleData or SaveSubCycleData calls, whose overload is picked by the C#
    /// type of the converted value.
    /// </summary>
    public static class PlotDataManagerExtensions
    {
        /// <summary>
        /// Forwards to the IMapStorage overload below, using the project's cached storage as the
        /// target.
        /// </summary>
        public static Task SaveCyclePropertyData(this IMapProjectManager mapProjectManager, ILogger logger, 
            IDeviceProperty property, object propertyValue, 
            PlotKey plotKey, int cycleNumber, 
            Trait trait)
        {
            // Calling the static method directly picks the IMapStorage overload because
            // CachedStorage is passed as the first argument.
            return SaveCyclePropertyData(mapProjectManager.MapAccess.CachedStorage, logger, property, propertyValue, plotKey, cycleNumber, trait);
        }

        /// <summary>
        /// Forwards a batch of cycle values to the IMapStorage overload, again through
        /// MapAccess.CachedStorage.
        /// </summary>
        public static Task SaveCycleData(this IMapProjectManager mapProjectManager, ILogger logger,
            PlotKey plotKey, int cycleNumber,
            IEnumerable<TraitData> bulkCycleData)
        {
            return SaveCycleData(mapProjectManager.MapAccess.CachedStorage, logger, plotKey, cycleNumber, bulkCycleData);
        }

        /// <summary>
        /// Saves many trait values for one cycle, either as one batch or one value at a time.
        /// </summary>
        public static async Task SaveCycleData(this IMapStorage mapStorage, ILogger logger,
            PlotKey plotKey, int cycleNumber,
            IEnumerable<TraitData> bulkCycleData)
        {
            // A geo storage takes the whole batch in one call, and exceptions from that call reach
            // the caller because no try block wraps it here.
            if (mapStorage is IGeoMapStorage geoMapStorage)
            {
                await geoMapStorage.SaveCycleData(plotKey, cycleNumber, bulkCycleData).ConfigureAwait(false);
                // Returning here keeps the per-item loop below from writing the same values a
                // second time.
                return;
            }
            // Each item uses its own TraitKey. SaveCycleTraitData catches its own errors, so one
            // bad item is logged and the loop moves on to the next.
            foreach (var traitData in bulkCycleData)
            {
                await SaveCycleTraitData(mapStorage, logger, traitData, cycleNumber).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Plot-level counterpart of the bulk cycle save: the geo storage gets the batch, otherwise
        /// items are saved one by one.
        /// </summary>
        public static async Task SavePlotData(
              this IMapStorage mapStorage, ILogger logger, 
              PlotKey plotKey, 
              IEnumerable<TraitData> bulkPlotData)
        {
            if (mapStorage is IGeoMapStorage geoMapStorage)
            {
                // As in the cycle path, exceptions from the batch save are not caught in this
                // method.
                await geoMapStorage.SavePlotData(plotKey, bulkPlotData).ConfigureAwait(false);
                return;
            }
            // The try sits inside the loop, so a failing item is logged and the rest of the batch
            // is still saved.
            foreach (var td in bulkPlotData)
            {
                try
                {
                    logger.LogDebug("Saving data '{Value}' to trait {TraitName} for P:{PlotKey}.R:{RepetitiveId}", td.Value, td.TraitName, td.PlotKey, td.RepetitiveId);
                    switch (td.DataType)
                    {
                        case DataType.Int:
                            // A null numeric value is saved as 0, so an empty Int trait and a real
                            // 0 end up stored the same way.
                            await mapStorage.SavePlotData(td.NumericValue ?? 0, td.TraitKey).ConfigureAwait(false);
                            break;
                        case DataType.Float:
                            await mapStorage.SavePlotData(td.DecimalValue ?? 0, td.TraitKey).ConfigureAwait(false);
                            break;
                        case DataType.String:
                            // A null string is stored as an empty string instead of null.
                            await mapStorage.SavePlotData(td.StringValue ?? string.Empty, td.TraitKey).ConfigureAwait(false);
                            break;
                        case DataType.DateTime:
                            // A missing date falls back to DateTime.Now, the local clock at save
                            // time, not a value taken from the data.
                            await mapStorage.SavePlotData(td.DateTimeValue ?? DateTime.Now, td.TraitKey).ConfigureAwait(false);
                            break;
                        default:
                            // Thrown for any DataType without a case; the catch below turns it
                            // into an error log entry, so it never reaches the caller.
                            throw new InvalidOperationException("Invalid Trait DataType");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "An error occurred while saving value {Value} to trait {TraitName} for P:{PlotKey}.R:{RepetitiveId}", td.Value, td.TraitName, td.PlotKey, td.RepetitiveId);
                }
            }
        }

        /// <summary>
        /// Forwards a single cycle value to the IMapStorage overload through the cached storage.
        /// </summary>
        public static Task SaveCycleTraitData(this IMapProjectManager mapProjectManager, ILogger logger, 
            TraitData traitData, int cycleNumber)
        {
            return SaveCycleTraitData(mapProjectManager.MapAccess.CachedStorage, logger, traitData, cycleNumber);
        }

        /// <summary>
        /// Saves one TraitData for a cycle. The bulk SaveCycleData also calls it for each item when
        /// the storage is not geo-aware.
        /// </summary>
        public static async Task SaveCycleTraitData(this IMapStorage mapStorage, ILogger logger,
            TraitData traitData, int cycleNumber)
        {
            try
            {
                logger.LogDebug("Saving data '{Value}' to trait {TraitName} for P:{PlotKey}.C:{Cycle}.R:{RepetitiveId}", traitData.Value, traitData.TraitName, traitData.PlotKey, cycleNumber, traitData.RepetitiveId);
                // The value comes from the field that matches DataType, and each case has the same
                // null fallbacks as the plot-level loop: 0, empty string, or DateTime.Now.
                switch (traitData.DataType)
                {
                    case DataType.Int:
                        await mapStorage.SaveCycleData(traitData.NumericValue ?? 0, traitData.TraitKey, cycleNumber).ConfigureAwait(false);
                        break;
                    case DataType.Float:
                        await mapStorage.SaveCycleData(traitData.DecimalValue ?? 0, traitData.TraitKey, cycleNumber).ConfigureAwait(false);
                        break;
                    case DataType.String:
                        await mapStorage.SaveCycleData(traitData.StringValue ?? string.Empty, traitData.TraitKey, cycleNumber).ConfigureAwait(false);
                        break;
                    case DataType.DateTime:
                        await mapStorage.SaveCycleData(traitData.DateTimeValue ?? DateTime.Now, traitData.TraitKey, cycleNumber).ConfigureAwait(false);
                        break;
                    default:
                        // Caught just below, like any storage failure, so the caller sees a
                        // completed task and only the log shows the problem.
                        throw new InvalidOperationException("Invalid Trait DataType");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An error occurred while saving value {Value} to trait {TraitName} for P:{PlotKey}.C:{Cycle}.R:{RepetitiveId}", traitData.Value, traitData.TraitName, traitData.PlotKey, cycleNumber, traitData.RepetitiveId);
            }
        }

        /// <summary>
        /// Converts a raw device-property value to the trait's DataType and saves it for one cycle;
        /// it does nothing at all when trait is null.
        /// </summary>
        public static async Task SaveCyclePropertyData(this IMapStorage mapStorage, ILogger logger,
            IDeviceProperty property, object propertyValue,
            PlotKey plotKey, int cycleNumber,
            Trait trait)
        {
            if (trait != null)
            {
                // Repetitive traits are keyed with RepetitiveId.Today and all others with
                // RepetitiveId.None, so the same trait name and plot can give two different keys.
                var repId = trait.Repetitive ? RepetitiveId.Today : RepetitiveId.None;
                logger.LogDebug("Saving data '{Value}' to trait {TraitName} for P:{PlotKey}.C:{Cycle}.R:{RepetitiveId}", propertyValue, trait.Name, plotKey, cycleNumber, repId);
                try
                {
                    switch (trait.DataType)
                    {
                        case DataType.Int:
                            // A pick-list formatter maps the raw value to an int. A null result
                            // means nothing is saved, and nothing is logged beyond the debug line
                            // above.
                            if (property.Formatter is PickListValueFormatter formatter)
                            {
                                var value = formatter.GetValueAsInt(propertyValue);
                                if (value != null)
                                    await mapStorage.SaveCycleData(value.Value, new TraitDataKey(trait.Name, repId, plotKey), cycleNumber).ConfigureAwait(false);
                            }
                            else
                            {
                                // Without a pick-list formatter the value is converted with
                                // invariant culture: the string "12" gives 12, a double 2.5 rounds
                                // to 2 under banker's rounding, null gives 0, and "1.5" throws a
                                // FormatException that ends in the error log.
                                await mapStorage.SaveCycleData(Convert.ToInt32(propertyValue, CultureInfo.InvariantCulture), new TraitDataKey(trait.Name, repId, plotKey), cycleNumber).ConfigureAwait(false);
                            }
                            break;
                        case DataType.Float:
                            // Invariant culture treats a comma as a thousands separator, so the
                            // string "1,5" is read as 15 and not as 1.5.
                            await mapStorage.SaveCycleData(Convert.ToDouble(propertyValue, CultureInfo.InvariantCulture), new TraitDataKey(trait.Name, repId, plotKey), cycleNumber).ConfigureAwait(false);
                            break;
                        case DataType.String:
                            string valueString;
                            try
                            {
                                // The formatter is used only for non-string values. Strings and
                                // values with no formatter go through Convert.ToString, which
                                // turns null into an empty string.
                                if (property.Formatter != null && !(propertyValue is string))
                                {
                                    valueString = property.Formatter.GetValueAsString(propertyValue, DevicePropertyFormatter.DisplayUnits);
                                }
                                else
                                {
                                    valueString = Convert.ToString(propertyValue) ?? string.Empty;
                                }
                            }
                            catch (Exception ex)
                            {
                                // If the formatter throws, a warning is logged and the plain
                                // Convert.ToString text is saved, so the write still happens.
                                logger.LogWarning(ex, "Failed to convert property {Property} value {Value} to string.", property.Name, propertyValue);
                                valueString = Convert.ToString(propertyValue) ?? string.Empty;
                            }
                            await mapStorage.SaveCycleData(valueString, new TraitDataKey(trait.Name, repId, plotKey), cycleNumber).ConfigureAwait(false);
                            break;
                        case DataType.DateTime:
                            // The cast only succeeds for a boxed DateTime: a null value or any
                            // other type throws, and the outer catch logs it.
                            await mapStorage.SaveCycleData((DateTime)propertyValue, new TraitDataKey(trait.Name, repId, plotKey), cycleNumber).ConfigureAwait(false);
                            break;
                        default:
                            throw new InvalidOperationException("Invalid Trait DataType");
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in the switch, whether conversion, cast or storage, ends here,
                    // so callers never see an exception from this method.
                    logger.LogError(ex, "An error occurred while saving value {Value} to trait {TraitName} for P:{PlotKey}.C:{Cycle}.R:{RepetitiveId}", propertyValue, trait.Name, plotKey, cycleNumber, repId);
                }
            }
        }



        /// <summary>
        /// Forwards a single plot-level property value to the IMapStorage overload through the
        /// cached storage.
        /// </summary>
        public static Task SavePlotData(this IMapProjectManager mapProjectManager, ILogger logger,
            IDeviceProperty property, object propertyValue,
            PlotKey plotKey, Trait trait)
        {
            return SavePlotData(mapProjectManager.MapAccess.CachedStorage, logger,
                property, propertyValue,
                plotKey, trait);
        }

        /// <summary>
        /// Plot-level version of the property save: same RepetitiveId choice and same conversions,
        /// but with no cycle number in the key or the call.
        /// </summary>
        public static async Task SavePlotData(this IMapStorage storage, ILogger logger, 
            IDeviceProperty property, object propertyValue, 
            PlotKey plotKey, Trait trait)
        {
            if (trait != null)
            {
                var repId = trait.Repetitive ? RepetitiveId.Today : RepetitiveId.None;
                logger.LogDebug("Saving data '{Value}' to trait {TraitName} for P:{PlotKey}.R:{RepetitiveId}", propertyValue, trait.Name, plotKey, repId);
                try
                {
                    switch (trait.DataType)
                    {
                        case DataType.Int:
                            // Same pick-list handling as the cycle variant: a null int from the
                            // formatter skips the save without logging anything.
                            if (property.Formatter is PickListValueFormatter formatter)
                            {
                                var value = formatter.GetValueAsInt(propertyValue);
                                if (value != null)
                                    await storage.SavePlotData(value.Value, new TraitDataKey(trait.Name, repId, plotKey)).ConfigureAwait(false);
                            }
                            else
                            {
                                // Invariant-culture conversion as in the cycle variant; a value
                                // that cannot be parsed throws and is logged by the outer catch.
                                await storage.SavePlotData(Convert.ToInt32(propertyValue, CultureInfo.InvariantCulture), new TraitDataKey(trait.Name, repId, plotKey)).ConfigureAwait(false);
                            }
                            break;
                        case DataType.Float:
                            await storage.SavePlotData(Convert.ToDouble(propertyValue, CultureInfo.InvariantCulture), new TraitDataKey(trait.Name, repId, plotKey)).ConfigureAwait(false);
                            break;
                        case DataType.String:
                            string valueString;
                            // A string value is saved unchanged and never passes through the
                            // formatter.
                            if (propertyValue is string strPropValue)
                            {
                                valueString = strPropValue;
                            }
                            else
                            {
                                try
                                {
                                    // No null check on Formatter here, so a null formatter throws
                                    // inside this try and lands in the same Convert.ToString
                                    // fallback as a formatter error.
                                    valueString = property.Formatter.GetValueAsString(propertyValue, DevicePropertyFormatter.DisplayUnits);
                                }
                                catch (Exception ex)
                                {
                                    logger.LogWarning(ex, "Failed to convert property {Property} value {Value} to string.", property.Name, propertyValue);
                                    valueString = Convert.ToString(propertyValue) ?? string.Empty;
                                }
                            }
                            await storage.SavePlotData(valueString, new TraitDataKey(trait.Name, repId, plotKey)).ConfigureAwait(false);
                            break;
                        case DataType.DateTime:
                            // An unboxing cast, so only a boxed DateTime gets through; anything
                            // else is logged by the outer catch.
                            await storage.SavePlotData((DateTime)propertyValue, new TraitDataKey(trait.Name, repId, plotKey)).ConfigureAwait(false);
                            break;
                        default:
                            throw new InvalidOperationException("Invalid Trait DataType");
                    }
                }
                catch (Exception ex)
                {
                    // Catches conversion and storage failures alike, so the returned task
                    // completes normally whatever happens in the switch.
                    logger.LogError(ex, "An error occurred while saving value {Value} to trait {TraitName} for P:{PlotKey}.R:{RepetitiveId}", propertyValue, trait.Name, plotKey, repId);
                }
            }
        }



        /// <summary>
        /// Forwards a sub-cycle property value to the IMapStorage overload through the cached
        /// storage.
        /// </summary>
        public static Task SaveSubCyclePropertyData(this IMapProjectManager mapProjectManager, ILogger logger,
            IDeviceProperty property, object propertyValue,
            PlotKey plotKey, int cycleNumber, int subCycleNumber, Trait trait)
        {
            return SaveSubCyclePropertyData(mapProjectManager.MapAccess.CachedStorage, logger, property, propertyValue, 
                plotKey, cycleNumber, subCycleNumber, 
                trait);
        }

        /// <summary>
        /// Sub-cycle version of the property save. The conversion rules match the cycle variant,
        /// and both the cycle and sub-cycle numbers are passed to SaveSubCycleData.
        /// </summary>
        public static async Task SaveSubCyclePropertyData(this IMapStorage storage, ILogger logger, 
            IDeviceProperty property, object propertyValue, 
            PlotKey plotKey, int cycleNumber, int subCycleNumber, 
            Trait trait)
        {
            if (trait != null)
            {
                // Same rule as the other property saves: Repetitive chooses Today, otherwise None.
                var repId = trait.Repetitive ? RepetitiveId.Today : RepetitiveId.None;
                logger.LogDebug("Saving data '{Value}' to trait {TraitName} for P:{PlotKey}.C:{Cycle}.S:{SubCycle}.R:{RepetitiveId}", propertyValue, trait.Name, plotKey, cycleNumber, subCycleNumber, repId);
                try
                {
                    switch (trait.DataType)
                    {
                        case DataType.Int:
                            // A null int from the pick-list formatter skips the write silently.
                            if (property.Formatter is PickListValueFormatter formatter)
                            {
                                var value = formatter.GetValueAsInt(propertyValue);
                                if (value != null)
                                    await storage.SaveSubCycleData(value.Value, new TraitDataKey(trait.Name, repId, plotKey), cycleNumber, subCycleNumber).ConfigureAwait(false);
                            }
                            else
                            {
                                // Same invariant-culture conversion as the cycle variant: null
                                // gives 0 and text that cannot be parsed is logged as an error.
                                await storage.SaveSubCycleData(Convert.ToInt32(propertyValue, CultureInfo.InvariantCulture), new TraitDataKey(trait.Name, repId, plotKey), cycleNumber, subCycleNumber).ConfigureAwait(false);
                            }
                            break;
                        case DataType.Float:
                            await storage.SaveSubCycleData(Convert.ToDouble(propertyValue, CultureInfo.InvariantCulture), new TraitDataKey(trait.Name, repId, plotKey), cycleNumber, subCycleNumber).ConfigureAwait(false);
                            break;
                        case DataType.String:
                            string valueString;
                            try
                            {
                                // Same string rule as the cycle variant: the formatter is used
                                // only when present and the value is not already a string.
                                if (property.Formatter != null && !(propertyValue is string))
                                {
                                    valueString = property.Formatter.GetValueAsString(propertyValue, DevicePropertyFormatter.DisplayUnits);
                                }
                                else
                                {
                                    valueString = Convert.ToString(propertyValue) ?? string.Empty;
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.LogWarning(ex, "Failed to convert property {Property} value {Value} to string.", property.Name, propertyValue);
                                // The fallback text is saved even after a formatter failure, so
                                // the sub-cycle entry is still written.
                                valueString = Convert.ToString(propertyValue) ?? string.Empty;
                            }
                            await storage.SaveSubCycleData(valueString, new TraitDataKey(trait.Name, repId, plotKey), cycleNumber, subCycleNumber).ConfigureAwait(false);
                            break;
                        case DataType.DateTime:
                            // Only a boxed DateTime survives this cast; null or other types throw
                            // and are logged by the outer catch.
                            await storage.SaveSubCycleData((DateTime)propertyValue, new TraitDataKey(trait.Name, repId, plotKey), cycleNumber, subCycleNumber).ConfigureAwait(false);
                            break;
                        default:
                            throw new InvalidOperationException("Invalid Trait DataType");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged with both the cycle and sub-cycle numbers and are not
                    // rethrown.
                    logger.LogError(ex, "An error occurred while saving value {Value} to trait {TraitName} for P:{PlotKey}.C{Cycle}.S{SubCycle}.R:{RepetitiveId}", propertyValue, trait.Name, plotKey, cycleNumber, subCycleNumber, repId);
                }
            }
        }
    }
}
