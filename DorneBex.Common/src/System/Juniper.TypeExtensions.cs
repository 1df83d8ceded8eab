/*
 * Reflection helpers that find public properties carrying a given attribute and classify types as
 * numeric or floating point. BuildPropertyReflectionCache runs GetPropertiesWithAttribute and keys
 * each property by a value selected from its attribute.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace System;

public static class TypeExtensions
{
    public static Dictionary<TKey, PropertyInfo> BuildPropertyReflectionCache<TKey, TAttribute>(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] this Type type, Func<TAttribute, TKey> keySelector)
        where TAttribute : Attribute
        => type.GetPropertiesWithAttribute<TAttribute>().ToDictionary(t => keySelector(t.Item1), t => t.Item2);

    public static IEnumerable<Tuple<T, PropertyInfo>> GetPropertiesWithAttribute<T>([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] this Type type)
        where T : Attribute
        => from prop in type.GetProperties()
           select new Tuple<T, PropertyInfo>(prop.GetCustomAttribute<T>(), prop) into t
           where t.Item1 != null
           select t;

    public static bool IsFloatingPoint(this Type? type)
    {
        if (type == null) return false;

        switch (Type.GetTypeCode(type))
        {
            // Decimal counts as floating point here.
            case TypeCode.Single or TypeCode.Double or TypeCode.Decimal:
                return true;
            // Nullable<T> reports TypeCode.Object, so the underlying type is checked instead; int?
            // is numeric, double? floating point.
            case TypeCode.Object when type.IsGenericType &&
                                      type.GetGenericTypeDefinition() == typeof(Nullable<>):
                return IsFloatingPoint(Nullable.GetUnderlyingType(type));
            default:
                return false;
        }
    }

    public static bool IsNumeric(this Type? type)
    {
        if (type == null) return false;

        // Type.GetTypeCode reports an enum's underlying integer code, so enum types count as
        // numeric; Char and Boolean do not.
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Byte or TypeCode.SByte or TypeCode.UInt16 or TypeCode.Int16 or TypeCode.UInt32 or TypeCode.Int32 or TypeCode.UInt64 or TypeCode.Int64 or TypeCode.Single or TypeCode.Double or TypeCode.Decimal:
                return true;
            case TypeCode.Object when type.IsGenericType &&
                                      type.GetGenericTypeDefinition() == typeof(Nullable<>):
                return IsNumeric(Nullable.GetUnderlyingType(type));
            default:
                return false;
        }
    }
}
