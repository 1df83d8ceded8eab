/*
 * Declares an immutable record, nested in the storage class, that describes one table column by
 * its position, name, declared type, not-null flag, default value and primary-key flag.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;
using TraitData = DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync;

public partial class GenericSqliteDataStorage : ICachedDataStorage, ITemplateStorage
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "CA1720:Identifiers should not contain type names", Justification = "<Pending>")]
    public record ColumnInfo(int ColumnId, string Name, string Type, bool NotNull, string DefaultValue, bool PrimaryKey);
}
