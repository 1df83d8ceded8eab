/*
 * Read view of one trait value: its trait, type, update time, display text, raw values and deleted
 * flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorneBex.DataSync.Model.TraitData;

public interface ITraitData : IUintaData
{
    string TraitId { get; }
    DateTimeOffset UpdatedAt { get; }
    DataType DataType { get; }
    string DisplayText { get; }
    object[] GetValues();
    bool Deleted { get; }
}
