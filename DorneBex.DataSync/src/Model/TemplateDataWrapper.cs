using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Template;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorneBex.DataSync.Model;

    #region TemplateData
/// <summary>
/// It is recommended to use the specific record wrapper types avaliable instead. I.E <see cref="TemplateRecordTypeWrapper"/>.
/// </summary>
public abstract record TemplateDataWrapper
{
    /// <summary>
    /// The stored data.
    /// </summary>
    public abstract TemplateData Data { get; }

    /// <summary>
    /// Creates a copy with the same contained data.
    /// </summary>
    /// <param name="original"></param>
    protected TemplateDataWrapper(TemplateDataWrapper original)
    { }

    /// <summary/>
    protected TemplateDataWrapper()
    { }
        
    /// <summary>
    /// The serializer used to properly serialize values to be displayed to meet bulk insert needs
    /// ie FormId stored in RecordType instead of just FormId
    /// </summary>
    public static JsonSerializer Serializer = JsonSerializer.Create(JsonSerializeHelper.MetaDataSerializerSettings);
}
    #endregion
