/*
 * Wraps a trait's geospatial value as trait data, either by building a new entity stamped with the
 * current time from the given values or by adopting an existing entity with optional cache
 * storage. The single-value constructor forwards to the params constructor, and the deserialized
 * values yield only the base Value, re-exposed as GeoValue.
 */
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitValueTypes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.DataSync.Model.TraitData;

public record GeoSpatialTraitData :
    TraitData<GeospatialValue>
{
    /// <summary>
    /// Each call creates a fresh entity from the trait's Id and DataType, so two instances built
    /// from the same values still carry different timestamps.
    /// </summary>
    public GeoSpatialTraitData(Trait trait, string? displayText, string? id, params GeospatialValue[] values)
        : base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, values, displayText, id, false), trait, null)
    { }

    public GeoSpatialTraitData(Trait trait, GeospatialValue value, string? displayText = null, string? id = null)
        : this(trait, displayText, id, [value])
    { }

    internal GeoSpatialTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage? storage)
        : base(traitData, trait, storage)
    { }

    public GeospatialValue GeoValue => Value;

    public GeoSpatialValueTypes? ValueType => (GeoSpatialValueTypes?)Trait.ValueType;

    /// <summary>
    /// Always a one-element sequence holding GeoValue.
    /// </summary>
    protected internal override IEnumerable GetDeserializedValues() =>
        Enumerable.Repeat(GeoValue, 1);
}
