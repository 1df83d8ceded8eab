/*
 * Turns a RecordQuery into a chain of Where, Take and OrderBy clauses on the record table, runs
 * it, then checks each row in memory for the parts the table query cannot express. Search is the
 * entry point: AddTraitDataFilters adds coarse trait-presence clauses to the query and queues
 * per-row post-query filter functions. ExecuteQuery then streams rows through MatchesSearchString
 * and those filters and turns each kept row into a Record through the storage cache. Because
 * in-memory filtering can drop rows, Search keeps reading further pages until enough records are
 * kept. Count, bounding box and limit-hit results are written back into the query's QueryMetaData.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Logic;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Datasync.Client.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Query;

/// <summary>
/// Holds no state of its own. Per-query state lives in local lists, in closures captured by the
/// post-query filters, and in the QueryMetaData object of the query being run.
/// </summary>
internal static class RecordQueryHelper
{
    /// <summary>
    /// Key in a trait filter's MetaData whose value is JSON that AddViewportWhereClause
    /// deserializes into a GeoSpatialQuery.
    /// </summary>
    private const string GEOSPATIAL_QUERY_KEY = "GeoSpatialQuery";

    /// <summary>
    /// Forwards to the RecordQuery extension below with the arguments swapped, so either value can
    /// be the receiver.
    /// </summary>
    public static Task<IReadOnlyList<Record>> Search(this DataStorage dataStorage, RecordQuery queryData, CancellationToken? token)
    {
        return queryData.Search(dataStorage, token);
    }

    /// <summary>
    /// Create an expression whose evaluation is the logical OR of a sequence of boolean expressions.
    /// </summary>
    /// <param name="expressions">Sequence of expressions. Must not be empty.</param>
    /// <returns>The disjunction of the input expressions.</returns>
    public static Expression<Func<T, bool>> Or<T>(this IEnumerable<Expression<Func<T, bool>>> expressions)
    {
        // Each input's parameter is replaced with the new parameter in its body. An empty sequence
        // makes Aggregate throw.
        var p = Expression.Parameter(typeof(T));
        // Example: x => x.Id == a and y => y.Id == b become p => p.Id == a || p.Id == b. Without
        // the replacement the combined body would still refer to x and y, which the new lambda
        // does not bind, so the expression could not be compiled or translated.
        Expression body = expressions
            .Select(a => new ParameterReplacer(a.Parameters[0], p).Visit(a.Body))
            .Aggregate(Expression.OrElse);
        return Expression.Lambda<Func<T, bool>>(body, p);
    }

    /// <summary>
    /// Rewrites every reference to one parameter node into another and leaves all other nodes as
    /// they are, so bodies taken from separate lambdas can share one parameter.
    /// </summary>
    private sealed class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _from;
        private readonly ParameterExpression _to;

        public ParameterReplacer(ParameterExpression from, ParameterExpression to)
        {
            _from = from;
            _to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Compares node references, so only that exact parameter instance is swapped; other
            // parameters with the same type or name are kept.
            return node == _from ? _to : base.VisitParameter(node);
        }
    }

    /// <summary>
    /// Clauses are added in a fixed order, and several branches return an empty list early without
    /// running the query. The returned list can hold more records than Limit because of the paging
    /// loop at the end. Side outputs go to queryData.QueryMetaData.
    /// </summary>
    public static async Task<IReadOnlyList<Record>> Search(this RecordQuery queryData, DataStorage storage, CancellationToken? token)
    {
        var query = storage.RecordTable.CreateQuery();

        if (queryData.Limit != null)
        {
            // The limit also serves as the page size for the paging loop after the first
            // ExecuteQuery call.
            query = query.Take(queryData.Limit.Value);
        }
        else if (queryData.QueryMetaData?.CountOnly != true && queryData.QueryMetaData?.BoundingBoxQueryOptions != BoundingBoxQueryOptions.BoundingBoxOnly)
        {
            storage.Logger.LogDebug("TODO: remove artificial limit on all queries");
            query = query.Take(DataStorage.DefaultQueryLimit);
            // The with expression makes a shallow copy, so the caller's Limit stays null while the
            // copy still shares the caller's QueryMetaData object, which is where results are
            // written.
            queryData = queryData with {Limit = DataStorage.DefaultQueryLimit};
        }

        if (queryData.SelectedRecordIds?.Length > 0)
        {
            var orExpressions = new List<Expression<Func<RecordEntity, bool>>>();
            // The foreach variable is new on each iteration, so each lambda captures its own id
            // rather than the last one.
            foreach (var id in queryData.SelectedRecordIds)
            {
                orExpressions.Add(r => r.Id == id);
            }

            // Several ids are joined into one OR expression and a single id is used as it is, so a
            // record matches if its Id equals any selected id.
            query = orExpressions.Count switch
            {
                > 1 => query.Where(orExpressions.Or()),
                1 => query.Where(orExpressions[0]),
                _ => query
            };
        }

        if (queryData.RecordId != null)
        {
            // Matches the id as a whole quoted JSON string anywhere in the trait data text. For
            // example, RecordId abc matches the text "abc" but not "abcd".
            query = query.Where(r => r.TraitDataJson.Contains("\"" + queryData.RecordId + "\""));
        }

        if (queryData.HasCustomStyle == true)
        {
            query = query.Where(r => r.Style != null);
        }

        var startDate = queryData.StartDate;
        var endDate = queryData.EndDate;
        // A relative date shifts only the bounds that are set; a missing bound stays missing.
        if (queryData.RelativeDate != null)
        {
            startDate = startDate?.AdjustToRelativeDate(queryData.RelativeDate.Value);
            endDate = endDate?.AdjustToRelativeDate(queryData.RelativeDate.Value);
        }

        // Both bounds are inclusive.
        if (endDate != null)
        {
            query = query.Where(r => r.RecordDate <= endDate);
        }

        if (startDate != null)
        {
            query = query.Where(r => r.RecordDate >= startDate);
        }

        if (queryData.ExcludeSubsections == true)
        {
            query = query.Where(r => r.SubsectionParentId == null);
        }

        // IsComplete true keeps archived records only, false keeps records whose Archived is null
        // or false, and null adds no clause.
        query = queryData.IsComplete.HasValue ? queryData.IsComplete.Value ? query.Where(r => r.Archived == true) : query.Where(r => r.Archived == null || r.Archived == false) : query;

        if (queryData.IncludeCompletedTasks == false)
        {
            query = query.Where(r => r.Archived == null || r.Archived == false);
        }

        // Each term adds its own Where, so every term must match (AND), while the alternatives
        // inside one term are ORed.
        if (queryData.SplitSearchStrings.Length > 0)
        {
            foreach (var searchString in queryData.SplitSearchStrings)
            {
                // For name searches, a one-character term is treated as a name prefix rather than
                // a substring.
                if (queryData.RecordNameSearch && searchString.Length == 1)
                {
                    query = query.Where(r => r.Name.StartsWith(searchString));
                    continue;
                }

                // JsonConvert.ToString returns a quoted JSON literal, and trimming the quotes
                // gives the term as it appears escaped inside the stored JSON. For example, a term
                // containing a double quote is searched with a backslash before that quote.
                var escapedSearchString = JsonConvert.ToString(searchString).Trim('"');
                // These table-side Contains checks only narrow the rows. MatchesSearchString
                // rechecks every term in memory with case-insensitive comparison.
                query = queryData.RecordNameSearch
                    ? query.Where(r =>
                        r.Name.Contains(searchString)
                        || r.Name.Contains(searchString.ToLowerInvariant()))
                    : query.Where(r =>
                        r.Name.Contains(searchString)
                        || r.TraitDataJson.Contains(escapedSearchString)
                        || r.Name.Contains(searchString.ToLowerInvariant()));
            }
        }

        // Each requested type is expanded to its leaf record types, so asking for a parent type
        // matches records of any leaf under it.
        if (queryData.RecordTypeFilters?.Length > 0)
        {
            var typeFilters = new List<RecordType>();
            foreach (var typeFilter in queryData.RecordTypeFilters)
            {
                var formFilter = await storage.LookupAsync<RecordType>(typeFilter);
                if (formFilter != null)
                {
                    var leaves = await storage.GetLeafRecordTypes(formFilter);
                    typeFilters.AddRange(leaves);
                }
                else
                {
                    // Ids that do not resolve are logged and skipped, so the other filters still
                    // apply.
                    storage.Logger.LogWarning($"No record types matching {typeFilter}");
                }
            }

            if (typeFilters.Count == 0)
            {
                // we will explicitly search for no record types (and no results)
                storage.Logger.LogDebug("Explicitly searching for no matching record types");
                // Returning here skips the query entirely, so QueryMetaData is not updated.
                return Array.Empty<Record>();
            }

            if (typeFilters.Count > 1)
            {
                // Two requested types can share leaves, so duplicates are removed before the OR is
                // built.
                typeFilters = typeFilters.Distinct().ToList();
                var orExpressions = new List<Expression<Func<RecordEntity, bool>>>();
                foreach (var formFilter in typeFilters)
                {
                    // When only tasks are wanted, non-task leaf types are dropped. If every type
                    // is dropped, no records can match.
                    if (queryData.IsTask != true || formFilter.IsTask)
                    {
                        orExpressions.Add(r => r.RecordTypeId == formFilter.Id);
                    }
                }

                // No task leaf survived the IsTask check, so nothing can match.
                if (orExpressions.Count == 0)
                {
                    return Array.Empty<Record>();
                }

                query = query.Where(orExpressions.Or());
            }
            else
            {
                // A single leaf gets a plain equality clause instead of an OR.
                foreach (var formFilter in typeFilters)
                {
                    if (queryData.IsTask != true || formFilter.IsTask)
                    {
                        query = query.Where(r => r.RecordTypeId == formFilter.Id);
                    }
                }
            }
        }
        else if (queryData.IsTask == true)
        {
            // if we're searching for tasks (but didn't specify which record types), just search all records with a tasks reference
            var tasks = await storage.RecordTypeTable
                .Where(t => t.MetaDataString.Contains("\"task\":true"))
                .ToListAsync();

            if (tasks.Count == 0)
            {
                storage.Logger.LogWarning("Query was for task record types, but none exist");
                // With no task types at all, no record can be a task, so an empty result is
                // returned without running the query.
                return Array.Empty<Record>();
            }

            var orExpressions = new List<Expression<Func<RecordEntity, bool>>>();
            foreach (var formFilter in tasks)
            {
                orExpressions.Add(r => r.RecordTypeId == formFilter.Id);
            }

            query = orExpressions.Count switch
            {
                > 1 => query.Where(orExpressions.Or()),
                1 => query.Where(orExpressions[0]),
                _ => query
            };
        }

        // Each function returns true to include a row, false to exclude it, or null to leave the
        // decision to the next function. ExecuteQuery acts on the first non-null answer.
        var postQueryFilters = new List<Func<RecordEntity, Task<bool?>>>();

        var traitFilters = queryData.TraitFilters;
        if (traitFilters?.Length > 0)
        {
            // Adds trait-presence clauses to the query and appends one post-query filter per
            // remaining trait filter to postQueryFilters.
            query = await AddTraitDataFilters(queryData, query, postQueryFilters, storage);
        }

        if (queryData.MetaDataKeys != null)
        {
            foreach (var item in queryData.MetaDataKeys)
            {
                // Each key must appear as a substring of the metadata text, so all keys are
                // required.
                query = query.Where(r => r.MetaDataString.Contains(item));
            }
        }

        if (queryData.SubsectionParentId != null)
        {
            query = query.Where(r => r.SubsectionParentId == queryData.SubsectionParentId);
        }

        if (queryData.UserFilters?.Length > 0)
        {
            var orExpressions = new List<Expression<Func<RecordEntity, bool>>>();
            foreach (var user in queryData.UserFilters)
            {
                // Users are ORed, so records owned by any listed user match.
                orExpressions.Add(r => r.OwnedById == user);
            }

            query = orExpressions.Count switch
            {
                > 1 => query.Where(orExpressions.Or()),
                1 => query.Where(orExpressions[0]),
                _ => query
            };
        }

        // The extents use only the table-side clauses above, including the Take when a limit
        // applies. The search string and post-query filters do not affect the bounding box.
        if (queryData.QueryMetaData?.BoundingBoxQueryOptions is BoundingBoxQueryOptions.BoundingBoxAndRecords or BoundingBoxQueryOptions.BoundingBoxOnly)
        {
            // Rows with any coordinate outside the valid range are left out, and the lower limits
            // are exclusive, so a MinX of exactly -180 is dropped. Min and Max over an empty list
            // give null, which becomes the whole-world default. For example, no rows gives (-180,
            // -90, 180, 90).
            var extents = await query.Select(r => new
            {
                r.MinX,
                r.MinY,
                r.MaxX,
                r.MaxY
            }).Where(r =>
                    r.MaxX <= (double)180
                    && r.MaxX > (double)-180
                    && r.MinX <= (double)180
                    && r.MinX > (double)-180
                    && r.MaxY <= (double)90
                    && r.MaxY > (double)-90
                    && r.MinY <= (double)90
                    && r.MinY > (double)-90)
                .ToListAsync();

            // QueryMetaData cannot be null here because the is pattern above only matches a
            // non-null value.
            queryData.QueryMetaData.BoundingBox = new GeoBounds(
                extents.Min(x => x.MinX) ?? -180,
                extents.Min(x => x.MinY) ?? -90,
                extents.Max(x => x.MaxX) ?? 180,
                extents.Max(x => x.MaxY) ?? 90);

            if (queryData.QueryMetaData.BoundingBoxQueryOptions == BoundingBoxQueryOptions.BoundingBoxOnly)
            {
                // A bounding-box-only query ends here without reading any records, and Count is
                // left unchanged.
                return Array.Empty<Record>();
            }
        }

        if (queryData.QueryMetaData?.CountOnly == true)
        {
            var metaData = queryData.QueryMetaData;
            // This count covers only the table-side clauses; the search string and post-query
            // filters are not applied to it.
            metaData.Count = await query.LongCountAsync();

            // Without trait filters the table count is the answer. With trait filters the method
            // goes on and runs the full query, so Count is replaced at the end by the number of
            // records that passed the post-query filters.
            if (!(queryData.TraitFilters?.Length > 0) || queryData.QueryMetaData.Count == 0)
            {
                return Array.Empty<Record>();
            }

            storage.Logger.LogWarning("trait filters are present for count query");

            // Above 1000 rows the count is cleared rather than checked row by row, and no records
            // are returned.
            if (queryData.QueryMetaData.Count > 1000)
            {
                storage.Logger.LogWarning("Query is too large to count with trait filters");
                queryData.QueryMetaData.Count = null;
                return Array.Empty<Record>();
            }
        }

        // Descending is only read when a sort option is set. A sort option not listed below leaves
        // the order unchanged.
        if (queryData.SortOption != null)
        {
            if (queryData.Descending)
            {
                query = queryData.SortOption switch
                {
                    SortOption.Name => query.OrderByDescending(k => k.Name),
                    SortOption.Created => query.OrderByDescending(k => k.LocalCreated),
                    SortOption.Updated => query.OrderByDescending(k => k.LocalUpdated),
                    SortOption.RecordDate => query.OrderByDescending(k => k.RecordDate),
                    _ => query
                };
            }
            else
            {
                query = queryData.SortOption switch
                {
                    SortOption.Name => query.OrderBy(k => k.Name),
                    SortOption.Created => query.OrderBy(k => k.LocalCreated),
                    SortOption.Updated => query.OrderBy(k => k.LocalUpdated),
                    SortOption.RecordDate => query.OrderBy(k => k.RecordDate),
                    _ => query
                };
            }
        }

        // ExecuteQuery returns the kept records and the number of rows read from the table,
        // counted before in-memory filtering.
        var (results, resultsCount) = await ExecuteQuery(queryData, storage, query, postQueryFilters, token);


        var totalCount = resultsCount;
        var limit = queryData.Limit ?? DataStorage.DefaultQueryLimit;
        var skip = limit;
        // The loop runs only while the last page came back full (Limit rows read) and fewer than
        // Limit records were kept. Example: with Limit 50, page one reads 50 rows and keeps 30;
        // page two skips 50, reads 50 and keeps 25, giving 55, so the loop stops. A short page
        // means the table is exhausted. When Limit is null, as on the count-only path, the loop
        // never runs.
        while (resultsCount == queryData.Limit && results.Count < queryData.Limit)
        {
            storage.Logger.LogWarning($"Multiple queries required to support filter requirements {results.Count} of {totalCount} skip: {skip}");
            // Each loop reads the next page by skipping the rows already read.
            var pageQuery = query.Skip(skip);
            var (queryResult, localCount) = await ExecuteQuery(queryData, storage, pageQuery, postQueryFilters, token);
            results.AddRange(queryResult);
            // totalCount adds up the rows read from the table over all pages and is only used in
            // the log line below.
            totalCount += localCount;
            resultsCount = localCount;
            skip += limit;
        }

        storage.Logger.LogInformation($"Found {results.Count} matching records (from {totalCount})");
        if (queryData.QueryMetaData != null)
        {
            // Reaching the limit means more records may exist, so Count keeps a value already set
            // by the count-only path or else takes the number returned. Below the limit the
            // returned number is exact. For example, 55 results with Limit 50 sets LimitHit to
            // true and Count to 55.
            if (results.Count >= queryData.Limit)
            {
                queryData.QueryMetaData.LimitHit = true;
                queryData.QueryMetaData.Count ??= results.Count;
            }
            else
            {
                queryData.QueryMetaData.LimitHit = false;
                queryData.QueryMetaData.Count = results.Count;
            }
        }


        return results;
    }

    /// <summary>
    /// Streams the table query, counting every row read before any filter runs, and keeps a row
    /// only if it passes the search string and the post-query filters. Kept rows are turned into
    /// Records through the storage cache. Cancellation is checked once per row, so a cancelled
    /// token stops the stream with OperationCanceledException.
    /// </summary>
    private static async Task<(List<Record> Results, int TotalCount)> ExecuteQuery(RecordQuery queryData, DataStorage storage, ITableQuery<RecordEntity> query, List<Func<RecordEntity, Task<bool?>>> postQueryFilters, CancellationToken? token)
    {
        List<Record> results = [];
        var cache = storage.Cache;

        storage.Logger.LogDebug("Beginning record query...");
        var totalCount = 0;
        await foreach (var result in query.ToAsyncEnumerable())
        {
            totalCount++;
            token?.ThrowIfCancellationRequested();

            if (MatchesSearchString(result, queryData, storage))
            {
                // Starting at true means an empty filter list includes every row. If every filter
                // returns null, include ends as null and the row is excluded.
                bool? include = true;
                foreach (var func in postQueryFilters)
                {
                    include = await func(result);
                    if (include != null)
                    {
                        break;
                    }
                }

                if (include == true)
                {
                    // Only rows that passed every check are turned into Records through the
                    // storage cache.
                    var record = await cache.GetOrCreate<Record>(result, storage);

                    // Rows are already limited to those without a subsection parent, so any record
                    // of a subsection type reaching here is logged and dropped.
                    if (queryData.ExcludeSubsections == true && record.RecordType.IsSubsection)
                    {
                        storage.Logger.LogWarning($"{record.RecordType.Name} is a subsection type but record {record.Id} does not have a subsection parent");
                    }
                    else
                    {
                        results.Add(record);
                    }
                }
            }
        }

        return (results, totalCount);
    }


    /// <summary>
    /// Viewport and geospatial null checks become direct coordinate clauses. Every other trait
    /// filter adds two things: a presence or absence clause keyed by its trait, and a post-query
    /// filter that applies the exact comparison together with the chain logic. The clauses are ORed
    /// together, so the table query only narrows the rows coarsely and the post-query filters make
    /// the final decision.
    /// </summary>
    private static async Task<ITableQuery<RecordEntity>> AddTraitDataFilters(RecordQuery recordQuery, ITableQuery<RecordEntity> query, ICollection<Func<RecordEntity, Task<bool?>>> postQueryFilters, IDataStorage storage)
    {
        var i = 0;
        var traitFilters = recordQuery.TraitFilters?.ToList();
        if (traitFilters == null)
        {
            return query;
        }

        // Filters without a RecordTypeId come first, and the rest are ordered by ordinal
        // comparison of RecordTypeId. For example, types [B, none, A] become [none, A, B], which
        // groups the filters for each record type next to each other for the chain checks.
        traitFilters.Sort((f1, f2) => f1.RecordTypeId == null
            ? f2.RecordTypeId == null ? 0 : -1
            : f2.RecordTypeId == null
                ? 1
                : f1.RecordTypeId == f2.RecordTypeId
                    ? 0
                    : string.Compare(f1.RecordTypeId, f2.RecordTypeId, StringComparison.Ordinal));

        var cleansed = new List<TraitFilter>();
        foreach (var traitFilter in traitFilters)
        {
            // Viewport filters and the two geospatial null checks never reach cleansed, so they
            // add no post-query filter.
            if (traitFilter.IsViewportFilter())
            {
                query = AddViewportWhereClause(traitFilter, query);
            }
            else if (traitFilter.TraitDataType == DataType.GeoSpatial)
            {
                switch (traitFilter.Comparison)
                {
                    case Comparison.IsNotNullOrEmpty:
                        // A geospatial trait is treated as set when the minimum corner exists and
                        // as empty only when all four bounds are null.
                        query = query.Where(r => r.MinY != null && r.MinX != null);
                        break;
                    case Comparison.IsNullOrEmpty:
                        query = query.Where(r => r.MinY == null && r.MinX == null && r.MaxX == null && r.MaxY == null);
                        break;
                    default:
                        storage.Logger.LogWarning("Unexpected geospatial filter");
                        cleansed.Add(traitFilter);
                        break;
                }
            }
            else
            {
                cleansed.Add(traitFilter);
            }
        }

        // A key of (trait id, true) means the trait id must appear in the trait JSON, and (trait
        // id, false) means it must not. A later filter with the same key overwrites the earlier
        // one, so there is one clause per key.
        var expressions = new Dictionary<(string traitId, bool include), Expression<Func<RecordEntity, bool>>>();

        // Must process filters in order, since query iteration order matters
        // i.e. only use trait filter expression as a post-query (slower) filter if there are conflicting/mutually exclusive trait filters

        var ignoredConflictingTraits = new HashSet<string>();
        var ignoredConflictingRecordTypes = new HashSet<string>();

        var previousFilter = (TraitFilter?)null;

        foreach (var filter in cleansed)
        {
            if (filter.TraitId != null && filter.RelationalPath == null)
            {
                var trueKey = (filter.TraitId, true);
                var falseKey = (filter.TraitId, false);
                switch (filter.Comparison)
                {
                    case Comparison.Equal:
                    case Comparison.GreaterThan:
                    case Comparison.LessThan:
                    case Comparison.GreaterThanOrEqual:
                    case Comparison.LessThanOrEqual:
                    case Comparison.Contains:
                    case Comparison.IsNotNullOrEmpty:
                    case Comparison.NotEqual: // intentional fall through
                    case Comparison.Between:
                        // A substring test on the whole JSON text, so it keeps any row that
                        // mentions the trait id anywhere.
                        expressions[trueKey] = r => r.TraitDataJson.Contains(filter.TraitId);
                        // The same trait is both required and excluded, so neither clause can be
                        // used. The trait is left to the post-query filters, and its record type
                        // is marked as conflicting.
                        if (expressions.ContainsKey(falseKey))
                        {
                            ignoredConflictingTraits.Add(filter.TraitId);
                            if (filter.RecordTypeId != null)
                            {
                                ignoredConflictingRecordTypes.Add(filter.RecordTypeId);
                            }
                        }

                        break;
                    case Comparison.DoesNotContain:
                    case Comparison.IsNullOrEmpty:
                        // Only a value-less DoesNotContain or an IsNullOrEmpty can be expressed as
                        // trait absence.
                        if (filter.Value == null || filter.Comparison == Comparison.IsNullOrEmpty)
                        {
                            expressions[falseKey] = r => !r.TraitDataJson.Contains(filter.TraitId);
                            if (expressions.ContainsKey(trueKey))
                            {
                                ignoredConflictingTraits.Add(filter.TraitId);
                                if (filter.RecordTypeId != null)
                                {
                                    ignoredConflictingRecordTypes.Add(filter.RecordTypeId);
                                }
                            }

                            break;
                        }

                        // DoesNotContain with a value cannot be an absence clause, because a
                        // record holding the trait with other values must still pass. For example,
                        // DoesNotContain "x" must keep a record whose value is "y". Marking the
                        // trait ignored also drops any presence clause for it.
                        ignoredConflictingTraits.Add(filter.TraitId);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else if (filter.TraitId != null && filter.RecordTypeId != null)
            {
                // Relational filters add no clause, and their record type is marked so that
                // IncludeStandaloneRecordTypesWithoutTraitFilters does not treat it as covered.
                ignoredConflictingRecordTypes.Add(filter.RecordTypeId);
            }

            var nextIndex = i + 1;
            var next = nextIndex >= cleansed.Count ? null : cleansed[nextIndex];
            var filterInChain = previousFilter;
            // Each closure captures this iteration's own previous, current and next filters.
            // MatchesTraitFilter uses next to decide whether a result ends the chain.
            postQueryFilters.Add(r => MatchesTraitFilter(new(r, filterInChain, filter, next, storage)));
            previousFilter = filter;
            ++i;
        }

        // Clauses for ignored traits are removed, which leaves those traits to the post-query
        // filters only.
        var consolidatedExpressions = expressions
            .Where(e => !ignoredConflictingTraits.Contains(e.Key.traitId))
            .Select(e => e.Value).ToList();

        // When several record types are queried and some trait filters target a type, the ORed
        // trait clauses would drop records of the other queried types. The call below adds a type
        // clause and an accepting post-query filter for the leaves of those types.
        if (recordQuery.RecordTypeFilters?.Length > 1 && traitFilters.Any(t => t.RecordTypeId != null))
        {
            var explicitTraitRecordTypeFilters = traitFilters
                .Where(t => t.RecordTypeId != null)
                .Select(t => t.RecordTypeId)
                .Where(t => t != null && !ignoredConflictingRecordTypes.Contains(t))
                .ToHashSet();
            // Source record types of relational paths also count as covered by a trait filter.
            foreach (var recordTypeId in traitFilters.Where(f => f.RelationalPath?.SourceRecordTypeId != null).Select(t => t.RelationalPath!.SourceRecordTypeId))
            {
                explicitTraitRecordTypeFilters.Add(recordTypeId!);
            }

            await IncludeStandaloneRecordTypesWithoutTraitFilters(recordQuery, postQueryFilters, storage, explicitTraitRecordTypeFilters, ignoredConflictingRecordTypes, consolidatedExpressions);
        }

        // More than one clause is ORed, so a row that satisfies any one of them reaches the
        // post-query filters. For example, filters on traits A and B keep rows whose JSON mentions
        // A or B.
        switch (consolidatedExpressions.Count)
        {
            case > 1:
                storage.Logger.LogDebug($"Reducing {expressions.Count} trait filters into a single expression");
                var orExpressions = consolidatedExpressions.Or();
                return query.Where(orExpressions);
            case 1:
                return query.Where(consolidatedExpressions.Single());
            default:
                return query;
        }
    }

    /// <summary>
    /// Each queried type that is not already covered, and that does not descend from a covered type
    /// according to storage.IsDescendent, is expanded to its leaves. Every new leaf adds an
    /// equality clause and a post-query filter. Null ids and ids that do not resolve are skipped.
    /// Adding each leaf id to the covered set stops a second queried type from adding the same leaf
    /// again.
    /// </summary>
    private static async Task IncludeStandaloneRecordTypesWithoutTraitFilters(RecordQuery recordQuery, ICollection<Func<RecordEntity, Task<bool?>>> postQueryFilters, ITemplateStorage storage, HashSet<string> explicitTraitRecordTypeFilters, HashSet<string> recordTypesWithConflictingTraitFilters, ICollection<Expression<Func<RecordEntity, bool>>> consolidatedExpressions)
    {
        // add any queried record types that don't have an explicit trait filter results
        var includedRecordTypes = recordQuery.RecordTypeFilters.Except(explicitTraitRecordTypeFilters);
        foreach (var recordType in includedRecordTypes)
        {
            if (recordType == null)
            {
                continue;
            }

            var type = await storage.LookupAsync<RecordType>(recordType);
            if (type == null)
            {
                continue;
            }

            var isAccounted = false;
            foreach (var traitRecordType in explicitTraitRecordTypeFilters)
            {
                if (!await storage.IsDescendent(type, traitRecordType))
                {
                    continue;
                }

                isAccounted = true;
                break;
            }

            if (isAccounted)
            {
                continue;
            }

            var leafRecordTypes = await storage.GetLeafRecordTypes(type);
            var leaves = leafRecordTypes;
            foreach (var leaf in leaves)
            {
                // The second test catches a queried type that an earlier type had already added as
                // one of its leaves.
                if (explicitTraitRecordTypeFilters.Contains(leaf.Id) || explicitTraitRecordTypeFilters.Contains(recordType))
                {
                    continue;
                }

                consolidatedExpressions.Add(r => r.RecordTypeId == leaf.Id);
                // This filter is added after the trait filters, so it only decides rows they left
                // undecided (null). It returns null for other types, for conflicting types and for
                // leaves that descend from a conflicting type, and true for everything else.
                postQueryFilters.Add(async r =>
                {
                    bool? shouldInclude = null;
                    if (r.RecordTypeId != leaf.Id || recordTypesWithConflictingTraitFilters.Contains(r.RecordTypeId))
                    {
                        return shouldInclude;
                    }

                    foreach (var explicitFilter in recordTypesWithConflictingTraitFilters)
                    {
                        if (!await storage.IsDescendent(leaf, explicitFilter))
                        {
                            continue;
                        }

                        return shouldInclude;
                    }

                    shouldInclude = true;
                    return shouldInclude;
                });
                explicitTraitRecordTypeFilters.Add(leaf.Id);
            }
        }
    }

    /// <summary>
    /// Returns true or false when this filter settles the row, or null to hand the decision to the
    /// next post-query filter. A filter without TraitId matches if any trait value of the record
    /// satisfies it. A relational filter whose source type the record belongs to follows links. A
    /// filter for another record type returns null. Otherwise the first value with the filter's
    /// TraitId is compared, and a missing trait is compared as null.
    /// </summary>
    private static async Task<bool?> MatchesTraitFilter(PostQueryTraitFilter postQueryFilter)
    {
        bool? isMatch;
        var (record, _, current, next, storage) = postQueryFilter;

        // The parsed data is stored on the same object so CompareIfRelationalMatch can read it
        // without parsing again.
        var traitData = postQueryFilter.DeserializedTraitData ??= JsonConvert.DeserializeObject<Dictionary<string, TraitDataEntity>>(record.TraitDataJson);
        if (current.TraitId is null)
        {
            if (traitData is null || traitData.Count == 0)
            {
                isMatch = CompareIfMatch(current, null);
            }
            else
            {
                isMatch = false;
                foreach (var value in traitData.Values)
                {
                    isMatch = CompareIfMatch(current, value);
                    if (isMatch != true)
                    {
                        continue;
                    }

                    isMatch = true;
                    break;
                }
            }
        }
        else if (current.RelationalPath?.SourceRecordTypeId is { } && await TargetRecordTypeCheck(record, current.RelationalPath!.SourceRecordTypeId))
        {
            isMatch = await CompareIfRelationalMatch(postQueryFilter);
        }
        else if (current.RecordTypeId is { } && current.RecordTypeId != record.RecordTypeId && !await TargetRecordTypeCheck(record, current.RecordTypeId))
        {
            isMatch = null;
        }
        else
        {
            var data = traitData?.Values.FirstOrDefault(t => t.TraitId == current.TraitId);
            isMatch = CompareIfMatch(current, data);
        }

        // Returns false when the record's type cannot be resolved, which makes the record-type
        // branch above return null.
        async Task<bool> TargetRecordTypeCheck(RecordEntity r, string recordTypeId)
        {
            var recordType = await storage.LookupAsync<RecordType>(r.RecordTypeId);
            if (recordType == null)
            {
                return false;
            }

            return await storage.IsDescendent(recordType, recordTypeId);
        }

        // Nested filters are skipped when there are none, or when the result already settles the
        // nested logic: false under And, true under Or.
        if (current.NestedFilters == null || current.NestedFilters.Count == 0)
        {
            return CheckNextFilter();
        }

        if (isMatch is false && current.NestedLogic == LogicOperator.And)
        {
            return CheckNextFilter();
        }

        if (isMatch is true && current.NestedLogic == LogicOperator.Or)
        {
            return CheckNextFilter();
        }

        // Each nested filter is evaluated with the parent passed as Previous, and the first nested
        // filter that gives a non-null answer replaces this filter's result.
        for (var i = 0; i < current.NestedFilters.Count; i++)
        {
            var traitFilter = current.NestedFilters[i];
            var nextIndex = i + 1;
            var nextFilter = nextIndex >= current.NestedFilters.Count ? null : current.NestedFilters[nextIndex];
            var postQueryTraitFilter = new PostQueryTraitFilter(record, current, traitFilter, nextFilter, storage);
            if (await MatchesTraitFilter(postQueryTraitFilter) is {} nestedMatch)
            {
                isMatch = nestedMatch;
                return CheckNextFilter();
            }
        }

        // Reached only when every nested filter returned null. The own result is returned as it
        // is, without the chain check.
        return isMatch;

        // Decides whether this result ends the chain. True ends it under Or, and false ends it
        // under And, as does any result when the next filter targets another record type.
        // Otherwise the result is final only for the last filter, and null is returned so the next
        // filter decides. Example: A (And) then B: failing A returns false, while passing A
        // returns null and B decides.
        bool? CheckNextFilter()
        {
            if (isMatch.HasValue)
            {
                switch (isMatch.GetValueOrDefault())
                {
                    case true when current.ChainLogic == LogicOperator.Or || NextFilterIsTargetingDifferentRecordType(next, current):
                    case false when current.ChainLogic == LogicOperator.And || NextFilterIsTargetingDifferentRecordType(next, current):
                        return isMatch;
                }
            }

            return next == null ? isMatch : null;
        }
    }

    /// <summary>
    /// A filter's target is its relational source type if it has one, or else its RecordTypeId. A
    /// relational filter followed by a non-relational one counts as the same target. With no next
    /// filter, the target is null, so the result is true only if current has a target. For example,
    /// current type A with no next filter gives true.
    /// </summary>
    private static bool NextFilterIsTargetingDifferentRecordType(TraitFilter? next, TraitFilter current)
    {
        if (current.RelationalPath?.SourceRecordTypeId != null && next?.RelationalPath == null)
        {
            return false;
        }

        return (current.RelationalPath?.SourceRecordTypeId ?? current.RecordTypeId) != (next?.RelationalPath?.SourceRecordTypeId ?? next?.RecordTypeId);
    }

    /// <summary>
    /// The path string gives a list of link trait ids that is followed hop by hop. Each hop
    /// resolves the link values of the current trait data to records, and at the last hop each
    /// target's trait data is tested against the filter. The method needs DeserializedTraitData to
    /// be set by MatchesTraitFilter first.
    /// </summary>
    private static async Task<bool> CompareIfRelationalMatch(PostQueryTraitFilter postQueryFilter)
    {
        var record = postQueryFilter.Record;
        var storage = postQueryFilter.Storage;
        var filter = postQueryFilter.Current;
        var traitData = postQueryFilter.DeserializedTraitData;

        var path = RelationalFilterPath.GetTraitIdsFromPathString(filter.RelationalPath!.TraitPath);
        var sourceRelationshipTrait = path.FirstOrDefault();
        // Cheap check on the raw JSON before walking the path. The first hop's trait id must at
        // least appear in the text.
        if (traitData == null || sourceRelationshipTrait == null || !record.TraitDataJson.Contains(sourceRelationshipTrait))
        {
            return false;
        }

        var nestedPathStack = new Queue<string>(path);
        while (nestedPathStack.Count > 0)
        {
            Record? finalTarget = null;
            sourceRelationshipTrait = nestedPathStack.Dequeue();
            foreach (var t in traitData.Where(t => t.Value.TraitId == sourceRelationshipTrait))
            {
                // Every trait on the path must be a link, and any other data type fails the whole
                // match.
                if (t.Value.DataType != DataType.Link)
                {
                    storage.Logger.LogWarning("Relational trait filter was not targeting a link field type");
                    return false;
                }

                foreach (var v in t.Value.GetValues())
                {
                    // Empty links and links that do not resolve to a record are skipped rather
                    // than failing the match.
                    if (v.ToString() is not { } link || string.IsNullOrEmpty(link))
                    {
                        continue;
                    }

                    if (await storage.LookupAsync<Record>(link) is not { } target)
                    {
                        continue;
                    }

                    finalTarget = target;

                    if (nestedPathStack.Count == 0 && CompareIfMatch(finalTarget.TraitDataEntities, filter))
                    {
                        return true;
                    }
                }
            }

            // No hop target could be resolved at this level, so the path ends and the match fails.
            if (finalTarget == null)
            {
                return false;
            }

            traitData = finalTarget.TraitDataEntities;

            finalTarget = null;
        }

        return false;
    }

    /// <summary>
    /// Matches if any value carrying the filter's trait id satisfies it. A target that lacks the
    /// trait entirely passes only DoesNotContain and IsNullOrEmpty.
    /// </summary>
    private static bool CompareIfMatch(IReadOnlyDictionary<string, TraitDataEntity> recordData, TraitFilter filter)
    {
        var matching = recordData.Where(t => t.Value.TraitId == filter.TraitId).ToArray();
        foreach (var kv in matching)
        {
            var match = CompareIfMatch(filter, kv.Value);
            if (match)
            {
                return true;
            }
        }

        return matching.Length == 0 && filter.Comparison is Comparison.DoesNotContain or Comparison.IsNullOrEmpty;
    }

    /// <summary>
    /// A data type mismatch fails at once, and a deleted value counts as empty. Ordering
    /// comparisons succeed if any value meets the bound, and they fail when there is no value. For
    /// NotEqual, a missing trait passes and otherwise any differing value passes: values [1, 2]
    /// with NotEqual 1 is true. Between is not evaluated here and throws InvalidOperationException.
    /// </summary>
    private static bool CompareIfMatch(TraitFilter filter, TraitDataEntity? recordValue)
    {
        if (recordValue != null && filter.TraitDataType != null && filter.TraitDataType != recordValue.DataType)
        {
            return false;
        }

        if (recordValue?.Deleted == true)
        {
            return filter.Comparison == Comparison.IsNullOrEmpty;
        }

        var compareValue = filter.GetCompareValue();

        return filter.Comparison switch
        {
            Comparison.Equal => recordValue?.GetValues().Any(v => AreEqual(v, compareValue)) ?? false,
            Comparison.GreaterThan => recordValue?.GetValues().Any(v => GreaterThan(v, compareValue!)) ?? false,
            Comparison.LessThan => recordValue?.GetValues().Any(v => LessThan(v, compareValue!)) ?? false,
            Comparison.GreaterThanOrEqual => recordValue?.GetValues().Any(v => GreaterThanOrEqual(v, compareValue!)) ?? false,
            Comparison.LessThanOrEqual => recordValue?.GetValues().Any(v => LessThanOrEqual(v, compareValue!)) ?? false,
            Comparison.Contains => Contains(filter, recordValue),
            Comparison.DoesNotContain => NotContains(filter, recordValue),
            Comparison.IsNullOrEmpty => recordValue?.ValuesArrayJson == null || recordValue.ValuesArrayJson == "[]",
            Comparison.NotEqual => (recordValue?.GetValues().Any(v => AreNotEqualTo(v, compareValue)) ?? null) != false,
            Comparison.IsNotNullOrEmpty => recordValue?.HasValues == true,
            Comparison.Between => throw new InvalidOperationException("query cannot be auto generated with 'between' comparison"),
            _ => throw new ArgumentOutOfRangeException($"Unsupported trait filter comparison {filter.Comparison}")
        };
    }

    private static bool AreNotEqualTo(object v, object? compareValue)
    {
        return !AreEqual(v, compareValue);
    }

    /// <summary>
    /// A missing or empty value passes only when the filter has a value. A record fails if any
    /// value equals the filter value exactly, or, for a string filter, if its display text or any
    /// string value contains the filter text case-insensitively.
    /// </summary>
    private static bool NotContains(ITraitFilter filter, TraitDataEntity? recordValue)
    {
        if (recordValue == null || !recordValue.HasValues)
        {
            return filter.Value != null;
        }

        if (recordValue.GetValues().Contains(filter.Value))
        {
            return false;
        }

        if (filter.Value is string stringFilterValue)
        {
            if (recordValue.DisplayText?.Contains(stringFilterValue, StringComparison.CurrentCultureIgnoreCase) == true)
            {
                return false;
            }

            var stringValues = GetStringValues(recordValue);
            foreach (var s in stringValues)
            {
                if (s.Contains(stringFilterValue, StringComparison.CurrentCultureIgnoreCase))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A missing or empty value matches only a null filter value. After that come exact equality,
    /// then loose equality through AreEqual (for example an int 5 against a long 5), then a
    /// case-insensitive substring test of display text and string values. For example, "bob"
    /// matches "Bobby".
    /// </summary>
    private static bool Contains(ITraitFilter filter, TraitDataEntity? recordValue)
    {
        if (recordValue == null || !recordValue.HasValues)
        {
            return filter.Value == null;
        }

        var values = recordValue.GetValues();
        // direct value comparison
        if (values.Contains(filter.Value))
        {
            return true;
        }

        // similar (different types that are equal) value comparison
        if (values.Any(v => AreEqual(v, filter.Value)))
        {
            return true;
        }

        // text/select list match
        if (filter.Value is string stringFilterValue)
        {
            if (recordValue.DisplayText?.Contains(stringFilterValue, StringComparison.CurrentCultureIgnoreCase) == true)
            {
                return true;
            }

            var stringValues = GetStringValues(recordValue);
            foreach (var s in stringValues)
            {
                if (s.Contains(stringFilterValue, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string[] GetStringValues(ITraitData recordValue)
    {
        // Uses the array directly when GetValues already returns string[]. Otherwise only the
        // string elements are kept, so [1, "a"] gives ["a"].
        return recordValue.GetValues() as string[] ?? recordValue.GetValues().OfType<string>().ToArray();
    }

    /// <summary>
    /// After the plain Equals check, the filter value is converted to the record value's type. The
    /// typed conversions are not inside the try, so a value Convert cannot turn into that type
    /// throws; only the default branch swallows conversion errors.
    /// </summary>
    private static bool AreEqual(object recordValue, object? filterValue)
    {
        if (Equals(recordValue, filterValue))
        {
            return true;
        }

        if (filterValue == null)
        {
            return false;
        }

        switch (recordValue)
        {
            case int intValue:
                return intValue == Convert.ToInt32(filterValue);
            case long longValue:
                return longValue == Convert.ToInt64(filterValue);
            case double doubleValue:
                // float.Epsilon is the smallest positive float (about 1.4e-45), so only doubles
                // that differ by less than that count as equal. For example, 0.1 + 0.2 does not
                // equal 0.3 here.
                return Math.Abs(doubleValue - Convert.ToDouble(filterValue)) < float.Epsilon;
            case bool boolValue:
                // A non-bool filter value counts as true when its integer form is nonzero, so 1
                // matches true and 0 matches false.
                return filterValue is bool val ? boolValue == val : boolValue.Equals(Convert.ToInt32(filterValue) != 0);
            case string stringValue:
                // Ordinal and case-sensitive, and only another string can be equal.
                return stringValue.Equals(filterValue);
            case DateTimeOffset dateTimeValue:
                return dateTimeValue.Equals(filterValue);
            default:
                try
                {
                    return Math.Abs(Convert.ToDouble(recordValue) - Convert.ToDouble(filterValue)) < float.Epsilon;
                }
                catch (Exception)
                {
                    // conversion error, continue on
                }

                break;
        }

        return false;
    }

    private static bool GreaterThan(object recordValue, object filterValue)
    {
        var recordDouble = Convert.ToDouble(recordValue);
        var filterDouble = Convert.ToDouble(filterValue);
        return recordDouble > filterDouble;
    }

    private static bool LessThan(object recordValue, object filterValue)
    {
        var recordDouble = Convert.ToDouble(recordValue);
        var filterDouble = Convert.ToDouble(filterValue);
        return recordDouble < filterDouble;
    }

    private static bool GreaterThanOrEqual(object recordValue, object filterValue)
    {
        var recordDouble = Convert.ToDouble(recordValue);
        var filterDouble = Convert.ToDouble(filterValue);
        return recordDouble >= filterDouble;
    }

    private static bool LessThanOrEqual(object recordValue, object filterValue)
    {
        var recordDouble = Convert.ToDouble(recordValue);
        var filterDouble = Convert.ToDouble(filterValue);
        return recordDouble <= filterDouble;
    }

    /// <summary>
    /// Keeps records whose bounding box overlaps the viewport, using min ≤ viewport max and max ≥
    /// viewport min on each axis. Each viewport bound that is missing adds no clause. Example:
    /// viewport longitude 10 to 20 keeps a record with MinX 15 and MaxX 30.
    /// </summary>
    private static ITableQuery<RecordEntity> AddViewportWhereClause(TraitFilter filter, ITableQuery<RecordEntity> query)
    {
        if (filter.MetaData?.ContainsKey(GEOSPATIAL_QUERY_KEY) != true)
        {
            return query;
        }

        // A present key with a null value also leaves the query unchanged.
        if (filter.MetaData[GEOSPATIAL_QUERY_KEY] is not { } json)
        {
            return query;
        }

        var geoQuery = JsonConvert.DeserializeObject<GeoSpatialQuery>(json);
        if (geoQuery.MaxLongitude != null)
        {
            query = query.Where(r => r.MinX <= geoQuery.MaxLongitude.Value);
        }

        if (geoQuery.MaxLatitude != null)
        {
            query = query.Where(r => r.MinY <= geoQuery.MaxLatitude.Value);
        }

        if (geoQuery.MinLongitude != null)
        {
            query = query.Where(r => r.MaxX >= geoQuery.MinLongitude.Value);
        }

        if (geoQuery.MinLatitude != null)
        {
            query = query.Where(r => r.MaxY >= geoQuery.MinLatitude.Value);
        }

        return query;
    }

    /// <summary>
    /// Every term must match, and a term matches if it is in the name (case-insensitive) or in a
    /// searchable trait value. Cached records are searched through their typed trait data. Uncached
    /// rows must first contain the term in their raw JSON and are then parsed. Geospatial, blob and
    /// link values are never searched. A blank search string matches everything.
    /// </summary>
    private static bool MatchesSearchString(RecordEntity result, RecordQuery queryData, DataStorage dataStorage)
    {
        if (string.IsNullOrWhiteSpace(queryData.SearchString))
        {
            return true;
        }

        // Parsed data is kept across terms, so an uncached row is deserialized at most once.
        IReadOnlyDictionary<string, TraitDataEntity>? tryParsedTraitData = null;

        foreach (var searchString in queryData.SplitSearchStrings)
        {
            if (result.Name.Contains(searchString, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }

            var cachedRecord = dataStorage.TryGetFromCache<Record>(result.Id);
            if (cachedRecord != null)
            {
                tryParsedTraitData = cachedRecord.TraitDataEntities;
                if (!tryParsedTraitData.Any(kv =>
                    {
                        var v = kv.Value;
                        if (v.DataType is DataType.GeoSpatial or DataType.Blob or DataType.Link)
                        {
                            return false;
                        }

                        if (v.DisplayText is null)
                        {
                            if (v.DataType is DataType.Link or DataType.Blob)
                            {
                                return false;
                            }

                            if (!v.HasValues)
                            {
                                return false;
                            }

                            // Select-list string values are not searched by their stored values.
                            // Other string traits are searched value by value.
                            if (cachedRecord?.CachedTraitData?.FirstOrDefault(k => k.Key.Id == v.Id) is { } match && match.Value is StringTraitData stringData)
                            {
                                if (stringData.ValueType == StringValueTypes.SelectList)
                                {
                                    return false;
                                }

                                return stringData.Values?.Any(s => s.Contains(searchString, StringComparison.CurrentCultureIgnoreCase)) ?? false;
                            }

                            // everything else
                            var values = v.GetValues().Select(o => o.ToString());
                            return values.Any(s => s?.Contains(searchString, StringComparison.CurrentCultureIgnoreCase) ?? false);
                        }

                        return v.DisplayText?.Contains(searchString, StringComparison.CurrentCultureIgnoreCase) ?? false;
                    }))
                {
                    return false;
                }
            }
            else
            {
                // The raw JSON check avoids deserializing rows that cannot contain the term.
                if (!result.TraitDataJson.Contains(searchString, StringComparison.CurrentCultureIgnoreCase))
                {
                    return false;
                }

                tryParsedTraitData ??= JsonConvert.DeserializeObject<Dictionary<string, TraitDataEntity>>(result.TraitDataJson);

                var values = tryParsedTraitData?.Select(v => v.Value);
                if (values != null && !values.Any(v =>
                {
                    // Deleted values are skipped on this path.
                    if (v.Deleted || v.DataType is DataType.GeoSpatial or DataType.Blob or DataType.Link)
                    {
                        return false;
                    }

                    if (v.DisplayText is null)
                    {
                        if (v.DataType is DataType.Link or DataType.Blob)
                        {
                            return false;
                        }

                        // Without display text, the raw JSON of the values array is searched, so
                        // text anywhere in that JSON can match.
                        return v.ValuesArrayJson?.Contains(searchString, StringComparison.CurrentCultureIgnoreCase) ?? false;
                    }

                    return v.DisplayText?.Contains(searchString, StringComparison.CurrentCultureIgnoreCase) ?? false;
                }))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Built for each evaluation of a single filter against a single row, holding the row, its
    /// chain neighbours and the storage. The settable DeserializedTraitData lets MatchesTraitFilter
    /// hand parsed data to CompareIfRelationalMatch.
    /// </summary>
    public record PostQueryTraitFilter(RecordEntity Record, TraitFilter? Previous, TraitFilter Current, TraitFilter? Next, IDataStorage Storage)
    {
        /// <summary>The deserialized DTO cached by <see cref="MatchesTraitFilter"/>.</summary>
        public IReadOnlyDictionary<string, TraitDataEntity>? DeserializedTraitData { get; set; }
    }
}
