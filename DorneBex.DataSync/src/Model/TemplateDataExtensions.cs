using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Template;
using System.Threading.Tasks;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Extensions for TemplateData
/// </summary>
public static class TemplateDataExtensions
{
    /// <summary>
    /// Converts this TemplateData into a SelectListData
    /// </summary>
    /// <param name="templateData"></param>
    /// <returns></returns>
    public static SelectListData ToSelectListData(this TemplateData templateData) => new(templateData);

    /// <summary>
    /// Converts this SelectListItem into a SelectListData
    /// </summary>
    /// <param name="item"></param>
    /// <param name="trait"></param>
    /// <returns></returns>
    public static SelectListData ToSelectListData(this SelectListItem item, Trait trait) => new(item, trait);

    /// <summary>
    /// Converts this TemplateData into a SequenceNumberData
    /// </summary>
    /// <param name="templateData"></param>
    /// <returns></returns>
    public static SequenceNumberData ToSequenceNumber(this TemplateData templateData) => new(templateData);
    /// <summary>
    /// Fetches the SequenceNumberData row that matches this RecordTypeTrait.
    /// </summary>
    /// <param name="storage"></param>
    /// <param name="recordTypeTrait"></param>
    /// <returns></returns>
    public static Task<SequenceNumberData?> GetSequenceNumber(this RecordTypeTrait recordTypeTrait, ITemplateStorage storage) =>
        SequenceNumberData.Get(recordTypeTrait, storage);
    /// <summary>
    /// Fetches the SequenceNumberData row that matches this RecordTypeTrait.
    /// </summary>
    /// <param name="recordTypeTrait"></param>
    /// <returns></returns>
    public static Task<SequenceNumberData?> GetSequenceNumber(this ITemplateStorage storage, RecordTypeTrait recordTypeTrait) =>
        SequenceNumberData.Get(recordTypeTrait, storage);

    #region TemplateDataWrapper
    /// <inheritdoc cref="ITemplateStorage.Insert{T}(T)"/>
    public static Task Insert(this TemplateDataWrapper data, ITemplateStorage storage) => storage.Insert(data.Data);
    /// <inheritdoc cref="ITemplateStorage.Update{T}(T)"/>
    public static Task Update(this TemplateDataWrapper data, ITemplateStorage storage) => storage.Update(data.Data);
    /// <inheritdoc cref="ITemplateStorage.Delete{T}(T)"/>
    public static Task Delete(this TemplateDataWrapper data, ITemplateStorage storage) => storage.Delete(data.Data);

    /// <inheritdoc cref="Insert(TemplateDataWrapper, ITemplateStorage)"/>
    public static Task Insert(this ITemplateStorage storage, TemplateDataWrapper data) => storage.Insert(data.Data);
    /// <inheritdoc cref="Update(TemplateDataWrapper, ITemplateStorage)"/>
    public static Task Update(this ITemplateStorage storage, TemplateDataWrapper data) => storage.Update(data.Data);
    /// <inheritdoc cref="Delete(TemplateDataWrapper, ITemplateStorage)"/>
    public static Task Delete(this ITemplateStorage storage, TemplateDataWrapper data) => storage.Delete(data.Data);
    #endregion
}
