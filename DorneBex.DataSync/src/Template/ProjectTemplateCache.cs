using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;

namespace DorneBex.DataSync.Template;

/// <summary>
///     Tracks objects in a <see cref="ProjectTemplate" /> for use in the environment it was read from
/// </summary>
/// <remarks>
///     Because the PCLUintaTemplate library doesn't know about the environment
///     it's being stored in, DataSync Objects within it must be translated to remove Owner/Updater
///     IDs that don't exist on a SQLiteStorage or remote server unless a version of the database is
///     already uploaded to the server.
/// </remarks>
public class ProjectTemplateCache
{
    /// <summary>
    ///     Creates a new cache of DataSync objects in a <see cref="ProjectTemplate" />
    /// </summary>
    /// <param name="template">The project template to load</param>
    public ProjectTemplateCache(ProjectTemplate template)
    {
        // Pre-populate the dictionary for efficiency checking parents
        Dictionary<string, RecordType> formDictionary = template.RecordTypes.ToDictionary(f => f.Id);

        // Fixup RecordType parents and remote user IDs and store the fixed-up form in our cache
        foreach (RecordType recordType in template.RecordTypes)
        {
            // Each fixed-up copy replaces its entry under the same id, so a parent reference
            // resolves to whatever instance is stored for that id at that moment. A parent id
            // missing from the template throws KeyNotFoundException. Duplicate form ids already
            // throw in ToDictionary above.
            ToInitializedForm(recordType, formDictionary);
        }

        // This must be assigned before sorting, because CompareForms reads RecordTypeDictionary
        // when it climbs group parents.
        RecordTypeDictionary = formDictionary;

        try
        {
            // Each form enters the graph with an empty link list, so only the forms themselves are
            // ordered.
            var graph = new StorageExtensions.Graph(
                formDictionary.Values.Select(rt => (rt, Enumerable.Empty<RecordTypeTrait>()))
                    .ToList()
            );

            SortedForms = graph.TopologicalSort();
        }
        catch (Exception ex)
        {
            // If the topological sort throws, fall back to sorting with CompareForms. If that also
            // throws, both failures are rethrown together.
            try
            {
                var list = formDictionary.Values.ToList();
                list.Sort(CompareForms);
                SortedForms = list;
            }
            catch (Exception fallbackException)
            {
                throw new AggregateException(ex, fallbackException);
            }
        }

        // Fixup traits
        var traitDictionary = new Dictionary<string, Trait>();
        // Traits are fixed up after the forms because a related record type is looked up through
        // RecordTypeDictionary.
        foreach (Trait trait in template.Traits)
        {
            ToInitializedTrait(trait, traitDictionary);
        }

        TraitDictionary = traitDictionary;

        // Fixup links
        var linkDictionary = new Dictionary<string, RecordTypeTrait>();
        // Get<Trait> and Get<RecordType> read both dictionaries, so TraitDictionary must be
        // assigned before links are fixed up. A link naming an unknown trait or form throws
        // KeyNotFoundException.
        foreach (RecordTypeTrait link in template.RecordTraits)
        {
            ToInitializedRecordTypeTrait(link, linkDictionary);
        }

        RecordTypeTraitDictionary = linkDictionary;

        // Fixup meta data
        var templateDataDictionary = new Dictionary<string, TemplateData>();
        // A template without template data leaves this dictionary empty.
        if (template.TemplateData != null)
            foreach (TemplateData data in template.TemplateData)
            {
                ToInitializedTemplateData(data, templateDataDictionary);
            }

        TemplateDataDictionary = templateDataDictionary;

        // Re-cache the template
        Template = new ProjectTemplate(
            template.TemplateInfo,
            RecordTypeDictionary.Values.ToList(),
            traitDictionary.Values.ToList(),
            linkDictionary.Values.ToList()
        )
        {
            TemplateData = template.TemplateData == null ? null : templateDataDictionary.Values.ToList(),
            Srid = template.Srid,
            VerticalDatum = template.VerticalDatum,
            GeoidModel = template.GeoidModel
        };
    }

    /// <summary>
    /// Orders forms for the fallback sort, where a negative result places f1 first. Forms with
    /// neither parent come first, newest first. For an earlier f1 and a later f2, CompareTo gives
    /// -1, negated to 1, so f2 precedes f1.
    /// </summary>
    private int CompareForms(RecordType f1, RecordType f2)
    {
        // Each pass either returns or replaces both forms with their group parents, so forms in
        // different groups are ranked by the ancestors that differ.
        while (true)
        {
            // Get parents for both objects
            // If one has a parent and other doesn't, put the one without first
            // Parent group has greater priority than sub parents, so if subs are not equal,
            //  look at the parent groups of both if they're not equal as this would further split up the sub parents
            // If objects have the same group, sort by creation date

            if (f1.GroupParentId == null && f1.SubsectionParentId == null)
            {
                if (f2.GroupParentId == null && f2.SubsectionParentId == null)
                {
                    return (f1.LocalCreated.CompareTo(f2.LocalCreated) * -1);
                }

                return -1;
            }

            if (f2.GroupParentId == null && f2.SubsectionParentId == null)
            {
                return 1;
            }

            // Here f1 has only a subsection parent, so it sorts after a form that has only a group
            // parent.
            if (f1.GroupParentId == null)
            {
                if (f2.SubsectionParentId == null)
                {
                    return 1; // f1 is sorted to the end
                }

                // -1 puts f1 first, so the subsection parent f1 precedes its child f2.
                if (f2.SubsectionParentId == f1.Id)
                {
                    return -1; // Children need to come before their parents
                }

                if (f1.SubsectionParentId == f2.Id)
                {
                    return 1;
                }

                // Equal creation times fall back to an ordinal id comparison, so the result does
                // not depend on input order.
                if (f1.LocalCreated == f2.LocalCreated)
                {
                    return string.CompareOrdinal(f1.Id, f2.Id);
                }

                return f1.LocalCreated.CompareTo(f2.LocalCreated) * -1;
            }

            // f1 has a group parent and f2 only a subsection parent, so f1 goes first.
            if (f2.GroupParentId == null)
            {
                return -1;
            }

            // Siblings in one group are ordered oldest first, unlike forms without parents.
            if (f1.GroupParentId == f2.GroupParentId)
            {
                return f1.LocalCreated.CompareTo(f2.LocalCreated);
            }

            // Both group parent ids must be in the dictionary, otherwise the indexer throws.
            RecordType p1 = RecordTypeDictionary[f1.GroupParentId];
            RecordType p2 = RecordTypeDictionary[f2.GroupParentId];

            f1 = p1;
            f2 = p2;
        }
    }

    /// <summary>
    /// The with expressions copy the record and leave the passed-in object unchanged. Trait and
    /// form references are re-pointed at the cache's instances. A duplicate id throws on Add.
    /// </summary>
    private void ToInitializedTemplateData(TemplateData data, Dictionary<string, TemplateData> templateData)
    {
        // If the template data is owned by anyone other than our special template user, make it belong to project owner
        // Template user owned records are converted to DataSync owner on export, so this approach remains compatible
        if (data.OwnedById is not (ProjectTemplateDatabase.TemplateUserId or null) || data.UpdatedById is not null)
        {
            data = (data with { UpdatedById = null, OwnedById = null });
        }

        if (data.TraitId != null && !ReferenceEquals(data.Trait, Get<Trait>(data.TraitId)))
        {
            data = (data with { Trait = Get<Trait>(data.TraitId) });
        }

        if (data.RecordTypeId != null && !ReferenceEquals(data.RecordType, Get<RecordType>(data.RecordTypeId)))
        {
            data = (data with { RecordType = Get<RecordType>(data.RecordTypeId) });
        }

        templateData.Add(data.Id, data);
    }

    /// <summary>
    ///     Gets the mapping of RecordType IDs to RecordType objects in the template cache
    /// </summary>
    public IReadOnlyDictionary<string, RecordType> RecordTypeDictionary { get; }

    /// <summary>
    ///     Gets the mapping of RecordTypeTrait/Link IDs to RecordTypeTrait/Link objects in the template cache
    /// </summary>
    public IReadOnlyDictionary<string, RecordTypeTrait> RecordTypeTraitDictionary { get; }

    /// <summary>
    ///     Gets the initialized project template
    /// </summary>
    public ProjectTemplate Template { get; }

    /// <summary>
    ///     Gets the mapping of TemplateData IDs to TemplateData objects in the template cache
    /// </summary>
    public IReadOnlyDictionary<string, TemplateData> TemplateDataDictionary { get; }

    /// <summary>
    ///     Gets the mapping of Trait IDs to Trait objects in the template cache
    /// </summary>
    public IReadOnlyDictionary<string, Trait> TraitDictionary { get; }

    /// <summary>
    ///     Gets the list of RecordTypes in forward sorted order
    /// </summary>
    /// <remarks>
    ///     Sorted order is guaranteed to be: Parent before Child, Created before Younger Record
    /// </remarks>
    public IReadOnlyList<RecordType> SortedForms { get; }

    /// <summary>
    ///     Gets a DataSync Object from the template based on its ID
    /// </summary>
    /// <typeparam name="T">The type of DataObject</typeparam>
    /// <param name="id">The DataSync ID of the Object</param>
    /// <returns>The DataSync Object or null, if it is not found</returns>
    public T Get<T>(string id)
        where T : UintaData
    {
        // Dispatches on the data type of T, and any other type throws ArgumentOutOfRangeException.
        // An unknown id throws KeyNotFoundException from the indexer.
        return UintaDataTypeExtensions.GetDataType<T>() switch
        {
            UintaDataType.RecordType => (T)(object)RecordTypeDictionary[id],
            UintaDataType.Trait => (T)(object)TraitDictionary[id],
            UintaDataType.RecordTypeTrait => (T)(object)RecordTypeTraitDictionary[id],
            _ => throw new ArgumentOutOfRangeException(typeof(T).Name, "Invalid template data type")
        };
    }

    private void ToInitializedTrait(Trait trait, IDictionary<string, Trait> traits)
    {
        // A related form id also forces a copy so that RelatedRecordType points at the cache
        // instance. That copy clears the owner and updater even when the template user owns the
        // trait.
        if (trait.OwnedById is not (ProjectTemplateDatabase.TemplateUserId or null) ||
            trait.UpdatedById is not (ProjectTemplateDatabase.TemplateUserId or null) ||
            trait.RelatedRecordTypeId is not null)
        {
            trait = trait with
            {
                OwnedById = null,
                UpdatedById = null,
                RelatedRecordType = trait.RelatedRecordTypeId == null ? null : Get<RecordType>(trait.RelatedRecordTypeId)
            };
        }

        traits.Add(trait.Id, trait);
    }

    /// <summary>
    /// Works only on the passed dictionary, since RecordTypeDictionary is not set yet when this
    /// runs. A form owned by the template user with no updater keeps its ownership. Every other
    /// combination clears both ids.
    /// </summary>
    private static void ToInitializedForm(RecordType recordType, IDictionary<string, RecordType> dictionary)
    {
        if (recordType.GroupParentId != null && !ReferenceEquals(recordType.GroupParent, dictionary[recordType.GroupParentId]))
        {
            recordType = (recordType with { GroupParent = dictionary[recordType.GroupParentId] });
        }

        if (recordType.SubsectionParentId != null && !ReferenceEquals(recordType.SubSectionParent, dictionary[recordType.SubsectionParentId]))
        {
            recordType = (recordType with { SubSectionParent = dictionary[recordType.SubsectionParentId] });
        }

        // If the form is owned by anyone other than our special template user, make it belong to project owner
        // Template user owned records are converted to DataSync owner on export, so this approach remains compatible
        if (recordType.OwnedById is not (ProjectTemplateDatabase.TemplateUserId or null) || recordType.UpdatedById is not null)
        {
            recordType = (recordType with { OwnedById = null, UpdatedById = null });
        }

        // Uses the indexer rather than Add, because the id is already present from ToDictionary
        // and is overwritten with the fixed-up copy.
        dictionary[recordType.Id] = recordType;
    }

    private void ToInitializedRecordTypeTrait(
        RecordTypeTrait recordTypeTrait,
        IDictionary<string, RecordTypeTrait> dictionary
    )
    {
        // Links are always copied. Owner and updater are cleared, and trait, form and related form
        // are re-pointed at the cache instances.
        recordTypeTrait = recordTypeTrait with
        {
            InternalTrait = Get<Trait>(recordTypeTrait.TraitId),
            InternalRecordType = Get<RecordType>(recordTypeTrait.RecordTypeId),
            RelatedRecordType = recordTypeTrait.RelatedRecordTypeId == null ?
                       null :
                       Get<RecordType>(recordTypeTrait.RelatedRecordTypeId),
            OwnedById = null,
            UpdatedById = null
        };

        dictionary.Add(recordTypeTrait.Id, recordTypeTrait);
    }
}
