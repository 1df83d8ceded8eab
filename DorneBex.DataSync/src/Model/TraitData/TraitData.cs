using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.TraitData;

/// <summary>Base Trait data with a wrapper to convert values between objects.</summary>
public abstract record TraitData<T> : TraitDataBase
{
    /// <summary>
    /// Lazily parsed from Entity.ValuesArrayJson; null means not parsed yet, not that there are no
    /// values.
    /// </summary>
    T[]? _values;

    /// <inheritdoc />
    internal TraitData(TraitDataEntity entity, Trait trait, ICachedDataStorage? storage = null)
        : base(entity, trait, storage ?? trait.Storage)
    {
    }

    /// <summary>The extension data's primary value if there are multiple values.</summary>
    public T? Value => Values.FirstOrDefault();

    /// <summary>The extension data's values.</summary>
    /// <remarks>
    /// This property setter should not be called via a <see cref="TemplateBase"/>, use `form[trait].SetValuesNoValidate(object[])` instead.
    /// </remarks>
    public T[] Values
    {
        // Parsed once and kept; OnUpdate clears it when the entity changes.
        get { return _values ??= DeserializeValues(Entity.ValuesArrayJson); }
        // Replaces Entity with a clone so that the JSON stays in step with the array given here.
        internal init
        {
            _values = value;
            var traitDataEntity = Entity.Clone();
            traitDataEntity.ValuesArrayJson = MetaDataBase.Serialize(value);
            Entity = traitDataEntity;
        }
    }

    /// <inheritdoc />
    public override int ValuesCount => Values.Length;

    /// <summary>Deserializes values from json.</summary>
    /// <param name="valuesJson">Values json.</param>
    /// <returns>Deserialized values.</returns>
    protected virtual T[] DeserializeValues(string? valuesJson)
    {
        // A null or empty JSON string gives no values rather than a parse error.
        if (string.IsNullOrEmpty(valuesJson)) return [];

        return JsonConvert.DeserializeObject<T[]>(valuesJson) ?? [];
    }

    /// <inheritdoc />
    internal protected override System.Collections.IEnumerable GetDeserializedValues() => Values;

    /// <summary>Create a new instance of this trait data and load new values.</summary>
    /// <param name="displayText">Display text.</param>
    /// <param name="firstValue">First new value.</param>
    /// <param name="values">Additional values.</param>
    /// <returns>Newly created trait data instance with new values.</returns>
    public TraitData<T> UpdateWith(string displayText, T firstValue, params T[] values)
    {
        if (values == null)
        {
            throw new NotSupportedException("Cannot update trait data with a null value");
        }

        // The first value is always included, so the result holds at least one element; for
        // example (a, [b, c]) gives [a, b, c].
        values = [firstValue, ..values];

        var traitDataEntity = Entity.Clone();
        traitDataEntity.ValuesArrayJson = MetaDataBase.Serialize(values);
        traitDataEntity.DisplayText = displayText;

        // A fresh event manager keeps the copy from sharing event handlers with the original.
        var updated = this with
        {
            Entity = traitDataEntity,
            EventManager = new UintaObjectEventManager(),
            Values = values
        };
        return updated;
    }

    internal override void OnUpdate(TraitDataEntity traitDataEntity, ICachedDataStorage storage)
    {
        // Drops parsed values so the next read takes them from the updated entity's JSON.
        _values = null;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"{DataType} {Id}: {Trait.Name} - {Value}";
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Value = ");
        builder.Append(Value);
        builder.Append(", Values = ");
        builder.Append(Values);
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Uses the contents of Values, so the hash does not depend on whether values have been parsed yet.
        var hash = base.GetHashCode();
        foreach (var value in Values)
        {
            hash = hash * -1521134295 + EqualityComparer<T?>.Default.GetHashCode(value);
        }
        return hash;
    }

    /// <inheritdoc />
    public virtual bool Equals(TraitData<T>? other)
    {
        // Values are compared by content, whether or not either instance has parsed them yet.
        return (object)this == other || (base.Equals(other) && Values.SequenceEqual(other.Values));
    }

    /// <inheritdoc />
    protected TraitData(TraitData<T> original) : base(original)
    {
        _values = original._values;
    }
}
