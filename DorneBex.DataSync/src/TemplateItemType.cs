/*
 * Four template item kinds; RecordType is zero, the default value.
 */
namespace DorneBex.DataSync;

public enum TemplateItemType
{
    RecordType,
    Trait,
    RecordTypeTrait,
    TemplateData
}
