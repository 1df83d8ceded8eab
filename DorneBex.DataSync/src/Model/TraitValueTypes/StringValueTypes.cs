using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DorneBex.DataSync.Model.Logic;

namespace DorneBex.DataSync.Model.TraitValueTypes;

/// <summary>
/// Values are stored in ITrait.ValueType and the gaps are intentional. 4 and 6 are unused, so each
/// member keeps its number.
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum StringValueTypes
{
    Default = 0,
    List = 1,
    RichText = 2,
    ImageAssetList = 3,
    PickList = 5,
    MultilineText = 7,
    Url = 8,
    ReadonlyText = 9,
    SelectList = 10,
    Checkboxes = 11,
    NumericText = 12,
    /// <summary>
    /// Lists whose items come from a global list, from key/value pairs or from related records.
    /// </summary>
    GlobalList = 13,
    KeyValueList = 14,
    RelatedList = 15
}
