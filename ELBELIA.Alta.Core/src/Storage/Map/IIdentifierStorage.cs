/*
 * Stores identifiers and their per-plot values. Identifier definitions are saved, fetched and
 * deleted by name. Values are read, written and deleted by identifier data key, with typed
 * overloads for string, date, double and int. Plots can be searched by a string identifier using a
 * comparison mode. Events report changed data, deleted identifiers and saved identifiers.
 */
using ELBELIA.Alta.Map;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Storage.Map
{
    public interface IIdentifierStorage
    {
        event EventHandler<PlotDataChangedEventArgs<IdentifierDataKey>>? IdentifierDataChanged;

        event EventHandler<IdentifierDeletedEventArgs>? IdentifierDeleted;

        event EventHandler<IdentifierSavedEventArgs>? IdentifierSaved;

        Task DeleteIdentifier(string identifierName);

        Task DeleteIdentifierData(IdentifierDataKey identifierDataKey);

        Task<IReadOnlyList<PlotKey>> FindPlotsByStringIdentifier(string identifierName, string filterValue, StringFilterComparison comparison);

        Task<IReadOnlyList<Identifier>> GetAllIdentifiers();

        Task<Identifier> GetIdentifier(string identifierName);

        Task<IdentifierData> GetIdentifierData(IdentifierDataKey identifierDataKey);

        Task<IReadOnlyList<IdentifierData>> GetIdentifierDataForPlot(PlotKey plotKey);

        Task SaveIdentifier(Identifier identifier);

        /// <summary>
        /// The overload is picked from the compile-time type of value, so an int argument goes to
        /// the int overload, not the double one.
        /// </summary>
        Task SaveIdentifierData(string value, IdentifierDataKey identifierDataKey);

        Task SaveIdentifierData(DateTime value, IdentifierDataKey identifierDataKey);

        Task SaveIdentifierData(double value, IdentifierDataKey identifierDataKey);

        Task SaveIdentifierData(int value, IdentifierDataKey identifierDataKey);

        /// <summary>
        /// Bulk form: one string value per plot key for a named identifier. progressHandler is a
        /// parameterless Action, so it can signal progress but cannot carry a count.
        /// </summary>
        Task SaveIdentifierData(string identifierName, Dictionary<PlotKey, string> values, Action progressHandler);
    }
}
