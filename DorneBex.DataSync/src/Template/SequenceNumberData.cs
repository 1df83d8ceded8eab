using DorneBex.DataSync.Model;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.Template;

/// <summary>
/// Provides access to the sequence number for a <see cref="RecordTypeTrait"/> to generate job numbers
/// </summary>
public record SequenceNumberData : TemplateDataWrapper
{
    public const string KeyPrefix = "seq";

    public SequenceNumberData(TemplateData data)
    {
        if (data.DataType != TemplateDataType.SequenceNumber)
            throw new InvalidOperationException("Template data is not of type selectable value");
        _data = data;
    }

    /// <summary>
    /// Creates a new sequence number object starting with the given value. For generating this the first time for an account.
    /// </summary>
    /// <param name="value">The number to start at</param>
    /// <param name="recordTypeTrait"></param>
    public SequenceNumberData(long value, Model.RecordTypeTrait recordTypeTrait) : base()
    {
        // The value is stored both as Index, which Value reads, and under the "seq" metadata key;
        // Update keeps the two equal.
        _data = new(
            type: TemplateDataType.SequenceNumber,
            form: recordTypeTrait.RecordType,
            trait: recordTypeTrait.Trait,
            metaData: ToMetaData(value),
            index: value,
            id: ToTemplateDataId(recordTypeTrait));
    }

    private TemplateData _data;
    public override TemplateData Data => _data;

    /// <summary>
    /// Gets the next sequence number to use
    /// </summary>
    /// <remarks>Sequence numbers are 64 bit and not expected to ever repeat. Their max value is 9,223,372,036,854,775,807.</remarks>
    public long Value => this.Data.Index.GetValueOrDefault();

    /// <summary>
    /// Gets the sequence number for the given job type
    /// </summary>
    public static async Task<SequenceNumberData?> Get(Model.RecordTypeTrait recordTypeTrait, ITemplateStorage storage)
    {
        // Returns null when no record exists for this trait yet; the caller then creates one with
        // the starting-value constructor.
        var item = await storage.LookupAsync<TemplateData>(ToTemplateDataId(recordTypeTrait));
        return item?.ToSequenceNumber();
    }

    public async Task Increment(ITemplateStorage storage)
    {
        long incremented = this.Value + 1;
        await Update(storage, incremented);
        storage.Logger.LogDebug("Incremented sequence number to {number}", incremented);
    }

    public async Task Set(long value)
    {
        // Writes through the storage attached to the data, unlike Increment, which takes it as a
        // parameter.
        await Update(this.Data.Storage, value);
    }

    private static Dictionary<string, object?> ToMetaData(long value) => new() { [KeyPrefix] = value };

    /// <summary>
    /// The storage key is the prefix plus the trait id, e.g. id "42" gives "seq42".
    /// </summary>
    private static string ToTemplateDataId(Model.RecordTypeTrait recordTypeTrait) => $"{KeyPrefix}{recordTypeTrait.Id}";

    private async Task Update(ITemplateStorage storage, long value)
    {
        // IsActive selects update of an existing row versus insert of a new one.
        bool update = this.Data.IsActive;
        var data = this.Data with { Index = value, MetaData = ToMetaData(value) };
        if (update)
            await storage.Update(data);
        else
            await storage.Insert(data);
        // The cached data is replaced only after the storage call returns, so a failed write
        // leaves Value unchanged.
        _data = data;
    }
}
