/*
 * Carries a data change (its objects, change kind and declared types) to async event handlers, and
 * lets a handler ask whether a type is affected, either by exact type or by a shared UintaDataType
 * other than Undefined.
 */
using DorneBex.DataSync.Model;

namespace DorneBex.DataSync;

public class DataObjectChangedEventArgs : SimpleAsyncEventArgs
{
    public DataObjectChangedEventArgs(IEnumerable<IUintaData> dataObjects, ChangeType changeType, params Type[] dataTypes)
    {
        DataObjects = dataObjects;
        ChangeType = changeType;
        DataTypes = dataTypes;
    }

    /// <summary>
    /// In this single-object form, the object's runtime type becomes the only entry in DataTypes.
    /// </summary>
    public DataObjectChangedEventArgs(IUintaData uintaData, ChangeType changeType)
        : this(new[] { uintaData }, changeType, uintaData.GetType())
    { }

    public IEnumerable<IUintaData> DataObjects { get; }

    public ChangeType ChangeType { get; }

    public Type[] DataTypes { get; }

    /// <summary>
    /// Returns true when any of the <see cref="DataTypes"/> or <see cref="DataObjects"/> are type <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The type to check for.</typeparam>
    public bool ChangedTypesInclude<T>()
        where T : IUintaData
    {
        Type type = typeof(T);
        // Undefined never counts as a match below, so types with no category match only by exact
        // type.
        UintaDataType hierarchyType = UintaDataTypeExtensions.GetDataType(type);
        foreach (Type t in DataTypes)
        {
            if (t == type) return true;

            if (hierarchyType == UintaDataTypeExtensions.GetDataType(t) && hierarchyType != UintaDataType.Undefined)
            {
                return true;
            }
        }

        // Objects are compared by their EntityType, so an object can match even when DataTypes is
        // empty.
        foreach (IUintaData obj in DataObjects)
        {
            if (hierarchyType == obj.EntityType && hierarchyType != UintaDataType.Undefined)
            {
                return true;
            }
            else if (obj.GetType() == type)
            {
                return true;
            }
        }
        return false;
    }
}
