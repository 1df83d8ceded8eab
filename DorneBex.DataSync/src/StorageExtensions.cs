/*
 * Orders record types by their dependencies and answers template questions about them: the project
 * hierarchy, children linked through external relationships, leaf record types and the record
 * types related to a given one. GetRecordTypesSortedTopologically loads each record type with its
 * traits from ITemplateStorage and passes them to the nested Graph. The Graph's depth-first sort
 * lists each record type after the record types that its link traits, subsection parent and group
 * parent point at. The remaining methods each run their own storage queries and share no state, so
 * they can be called in any order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Microsoft.Datasync.Client;

namespace DorneBex.DataSync;

public static class StorageExtensions
{
    /// <summary>
    /// Returns every record type from storage with dependencies first, so a caller walking the
    /// result sees a linked or parent record type before the record types that reference it; cycles
    /// do not fail, they are cut where the depth-first walk meets an already visited record type.
    /// </summary>
    public static async Task<IEnumerable<RecordType>> GetRecordTypesSortedTopologically(this ITemplateStorage storage)
    {
        var recordTypes = await storage.GetRecordTypes();

        var recordTypeList = new List<(RecordType, IEnumerable<RecordTypeTrait>)>();
        // Traits are fetched one record type at a time, each awaited before the next request, and
        // paired with their record type for the Graph constructor.
        foreach (var recordType in recordTypes)
        {
            var fields = await storage.GetRecordTypeTraits(recordType);
            recordTypeList.Add((recordType, fields));
        }

        Graph graph = new(recordTypeList);
        return graph.TopologicalSort();
    }

    /// <summary>
    /// True only for link traits whose value type is Subsection or Feature; the Node constructor
    /// drops such traits from a record type's dependencies.
    /// </summary>
    public static bool IsSubsection(this Trait trait)
    {
        return trait.DataType == DataType.Link &&
            (Model.TraitValueTypes.LinkValueTypes?)trait.ValueType is
                Model.TraitValueTypes.LinkValueTypes.Subsection or Model.TraitValueTypes.LinkValueTypes.Feature;
    }

    public static bool IsSubSection(this RecordTypeTrait trait) => trait.Trait.IsSubsection();

    /// <summary>
    /// Prefers the hierarchy already held in ProjectTemplateInfo; otherwise it rebuilds it from
    /// ProjectHierarchy template data, returning null when there is none, so callers must handle a
    /// missing hierarchy.
    /// </summary>
    internal static async Task<string[]?> GetProjectHierarchy(this ICachedDataStorage storage)
    {
        if (storage.ProjectTemplateInfo != null)
        {
            return storage.ProjectTemplateInfo.ProjectHierarchy;
        }

        var projectHeirarchyTemplateData = await storage.GetTemplateData(new TemplateDataQuery()
        {
            Type = TemplateDataType.ProjectHierarchy,
        });

        var templateDataList = projectHeirarchyTemplateData.ToList();
        if (templateDataList.Count == 0)
        {
            return null;
        }

        // Each entry must carry an Index, since Index!.Value is read for the ordering; for entries
        // with indexes 2, 0 and 1 the returned ids follow index order 0, 1, 2.
        templateDataList.Sort((t1, t2) => t1.Index!.Value.CompareTo(t2.Index!.Value));
        return templateDataList.Select(t => t.RecordTypeId).ToArray();
    }

    /// <summary>
    /// Returns the children of recordType that appear as the RecordTypeId of an external
    /// relationship of relatedRecordType, in the order the relationships list them, each child at
    /// most once; with no children it logs and returns an empty list.
    /// </summary>
    internal static async Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(
        this ICachedDataStorage storage,
        RecordType recordType,
        RecordType relatedRecordType)
    {
        var children = (await storage.GetChildRecordTypes(recordType)).ToList();
        if (children.Count == 0)
        {
            storage.Logger.LogInformation($"{recordType.Name} does not have children");
            return children;
        }

        var matchingRelationshipRecordTypes = new List<RecordType>();
        var relationships = await storage.GetExternalRelationships(relatedRecordType);
        foreach (var relationship in relationships)
        {
            foreach (var child in children)
            {
                if (child.Id == relationship.RecordTypeId)
                {
                    matchingRelationshipRecordTypes.Add(child);
                    // Removing the matched child keeps a later relationship from adding it again,
                    // and the break right after it is required because continuing the foreach over
                    // a list just modified would throw.
                    children.Remove(child);
                    break;
                }
            }

            // It's possible that we can exit early
            if (children.Count == 0)
            {
                break;
            }
        }

        return matchingRelationshipRecordTypes;
    }

    /// <summary>
    /// Loads all of the child record types and returns any record types that are not
    /// the parent of a form group. Group in the template view
    /// represents records that are related to eachother.
    /// </summary>
    internal static async Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(this ITemplateStorage storage, RecordType recordType)
    {
        // Children are requested with recurse: true; when none come back, the record type is
        // treated as its own only leaf.
        var recordTypeChildren = await storage.GetChildRecordTypes(recordType, recurse: true);
        if (recordTypeChildren.Count == 0)
        {
            return [recordType];
        }

        // ToDictionary throws if two children share an Id. A child is dropped only when another
        // child names it as group parent, and recordType itself is never in the result once it has
        // children.
        var recordTypeTree = recordTypeChildren.ToDictionary(t => t.Id);
        var parents = recordTypeTree.Values
            .Where(t => t.GroupParentId != null)
            .Select(t => t.GroupParentId)
            .ToHashSet();

        return recordTypeTree.Values
            .Where(t => !parents.Contains(t.Id))
            .ToList();
    }

    /// <summary>
    /// Collects the record type traits that relate to recordType and the record types that hold
    /// them, then trims that list of holders by storage.IsDescendent checks; every query is awaited
    /// in turn.
    /// </summary>
    internal static async Task<(List<RecordType> relatedRecordTypes, List<RecordTypeTrait> relationships)> GetRelationships(this RecordType recordType, DataStorage storage)
    {
        // Link traits with no related record type, so any record type may hold them and
        // they are matched on the record type trait instead.
        var relationshipTraits = storage.TraitTable
            .Where(t => t.RelatedRecordTypeId != null || t.Type == Model.DataType.Link)
            .ToAsyncEnumerable();
        var candidateRecordTypeTraits = new List<RecordTypeTraitEntity>();

        await foreach (var relationshipTrait in relationshipTraits)
        {
            // For a trait with no related record type, only record type traits that point at
            // recordType themselves are taken; for a trait with one, all its record type traits
            // are taken when it points at recordType or IsDescendent links recordType to it.
            if (relationshipTrait.RelatedRecordTypeId == null)
            {
                // Trait is a choicelist so any record type may contain it.
                candidateRecordTypeTraits.AddRange(await storage.RecordTypeTraitTable
                .Where(t => t.TraitId == relationshipTrait.Id && t.RelatedRecordTypeId == recordType.Id)
                .ToListAsync());
            }
            else if (relationshipTrait.RelatedRecordTypeId == recordType.Id ||
                await storage.IsDescendent(recordType, relationshipTrait.RelatedRecordTypeId))
            {
                candidateRecordTypeTraits.AddRange(await storage.RecordTypeTraitTable
                    .Where(t => t.TraitId == relationshipTrait.Id)
                    .ToAsyncEnumerable()
                    .ToListAsync());
            }
        }

        var relationships = new List<RecordTypeTrait>();
        var relatedRecordTypes = new List<RecordType>();
        foreach (var relationship in candidateRecordTypeTraits)
        {
            // This second check uses the record type trait's own RelatedRecordTypeId, which can
            // narrow what the trait-level test let through.
            if (relationship.RelatedRecordTypeId == null ||
                await storage.IsDescendent(recordType, relationship.RelatedRecordTypeId))
            {
                var model = await storage.Cache.GetOrCreate<RecordTypeTrait>(relationship, storage);

                relationships.Add(model);
                var relatedRecordType = model.RecordType;

                // Skip record types that descend from one already in the list
                if (!relatedRecordTypes.Contains(relatedRecordType))
                {
                    // This check depends on order: a record type added earlier stays even if one
                    // it descends from is added later, so the pass below checks again against the
                    // list it builds.
                    var parentInList = false;
                    foreach (var kv in relatedRecordTypes)
                    {
                        if (await storage.IsDescendent(relatedRecordType, kv.Id))
                        {
                            parentInList = true;
                            break;
                        }
                    }

                    if (!parentInList)
                    {
                        relatedRecordTypes.Add(relatedRecordType);
                    }
                }
            }
        }

        var relatedRecordTypesDistinct = relatedRecordTypes.Distinct().ToList();
        // Record types without a group parent start the final list; each other one is appended
        // unless IsDescendent ties it to a record type already in the list, so appended ones are
        // also checked against earlier appended ones.
        var finalForms = relatedRecordTypesDistinct.Where(f => f.GroupParentId == null).ToList();
        foreach (var subForm1 in relatedRecordTypesDistinct)
        {
            var relatedRecordType = subForm1;
            var parentInList = false;
            foreach (var rt in finalForms)
            {
                if (await storage.IsDescendent(relatedRecordType, rt.Id))
                {
                    parentInList = true;
                    break;
                }
            }

            if (!parentInList)
            {
                finalForms.Add(relatedRecordType);
            }
        }

        return (finalForms, relationships);
    }

    internal class Graph
    {
        /// <summary>
        /// Keyed by record type Id; TryAdd in AddNode keeps the first node when an Id repeats.
        /// </summary>
        private readonly Dictionary<string, Node> _nodes = [];

        public Graph(List<(RecordType source, IEnumerable<RecordTypeTrait> fields)> list)
        {
            foreach (var item in list)
            {
                AddNode(item);
            }
        }

        public void AddNode((RecordType recordType, IEnumerable<RecordTypeTrait> fields) source)
        {
            Node node = new(source);
            _nodes.TryAdd(node.Id, node);
        }

        /// <summary>
        /// Depth-first post-order: a node's id is added only after its dependencies. If A links to
        /// B and B has SubsectionParentId C, the result is C, B, A whichever node the outer loop
        /// starts from.
        /// </summary>
        public List<RecordType> TopologicalSort()
        {
            var visited = new HashSet<string>();
            var ret = new List<string>(_nodes.Count);

            foreach (var node in _nodes.Values)
            {
                TopologicalSortUtil(node, visited, ret);
            }

            return ret.Select(id => _nodes[id].Source).ToList();
        }

        private void TopologicalSortUtil(Node node, ISet<string> visited, ICollection<string> result)
        {
            // The visited mark is set before recursing, so on a cycle A to B to A the walk stops
            // at A and emits B then A instead of looping.
            if (visited.Contains(node.Id))
            {
                return;
            }

            visited.Add(node.Id);

            foreach (var dependencyId in node.Dependencies)
            {
                // Dependencies on ids not loaded into the graph are skipped, so they neither fail
                // the sort nor appear in the result.
                if (_nodes.ContainsKey(dependencyId) &&
                    !visited.Contains(dependencyId))
                {
                    var dependency = _nodes[dependencyId];
                    TopologicalSortUtil(dependency, visited, result);
                }
            }

            result.Add(node.Id);
        }

        internal record Node
        {
            /// <summary>
            /// A record type trait's own RelatedRecordTypeId takes precedence over its trait's;
            /// subsection and feature links are left out, while a set subsection parent or group
            /// parent is always added. Repeated ids are harmless because the sort tracks visited
            /// nodes.
            /// </summary>
            public Node(RecordType recordType, IEnumerable<RecordTypeTrait> fields)
            {
                Source = recordType;

                // Dependency on parent RecordType
                var dependencies = fields
                    .Where(f => !f.IsSubSection() &&
                        (f.RelatedRecordTypeId != null ||
                        f.Trait.RelatedRecordTypeId != null))
                    .Select(f => f.RelatedRecordTypeId ?? f.Trait.RelatedRecordTypeId)
                    .ToList();

                if (recordType.SubsectionParentId != null)
                {
                    dependencies.Add(recordType.SubsectionParentId);
                }

                if (recordType.GroupParentId != null)
                {
                    dependencies.Add(recordType.GroupParentId);
                }

                Dependencies = dependencies;
            }

            /// <summary>
            /// Lets AddNode build a node straight from the tuple the Graph constructor receives.
            /// </summary>
            public Node((RecordType recordType, IEnumerable<RecordTypeTrait> fields) source)
                : this(source.recordType, source.fields)
            {
            }

            public IReadOnlyList<string> Dependencies { get; }

            public string Id => Source.Id;

            public RecordType Source { get; }
        }
    }
}
