/*
 * Reads DisplayAttribute and DescriptionAttribute metadata from enum members by reflecting on the
 * field whose name matches the value's ToString. It also lists all values or descriptions of an
 * enum type.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace System;

public static class EnumExtension
{
    /// <summary>
    /// Gets the Display.Description string if present, otherwise null
    /// </summary>
    public static string? GetDisplayDescription(this Enum enumValue)
    {
        return enumValue.GetCustomAttribute<DisplayAttribute>()?.GetDescription();
    }

    public static string? GetDisplayName(this Enum enumValue)
    {
        return enumValue.GetCustomAttribute<DisplayAttribute>()?.GetName();
    }

    /// <summary>
    /// Combined flags or undefined values have no field of that name, so the lookup yields null
    /// instead of throwing. Only a null enumValue throws.
    /// </summary>
    public static T? GetCustomAttribute<T>(this Enum enumValue)
        where T : Attribute
    {
        if (enumValue == null)
            throw new ArgumentNullException(nameof(enumValue));

        var field = enumValue.GetType().GetField(enumValue.ToString());
        return field?.GetCustomAttribute<T>();
    }

    /// <summary>
    /// Falls back to the value's ToString when no DescriptionAttribute is found, so the result is
    /// never null.
    /// </summary>
    public static string GetDescription(this Enum value)
    {
        var field = value.GetType().GetRuntimeField(value.ToString());
        if (field?.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] attributes && attributes.Any())
            return attributes.First().Description;
        return value.ToString();
    }

    public static IEnumerable<T> GetList<T>() where T : Enum
    {
        return Enum.GetValues(typeof(T)).Cast<T>();
    }

    public static IEnumerable<string> GetListOfDescription<T>()
    where T : Enum
    {
        var list = GetList<T>();
        return list.Select(i => i.GetDescription()).ToList();
    }

    /// <summary>
    /// The instance is used only to infer T. The result is every defined value of that enum type.
    /// </summary>
    public static IEnumerable<T> List<T>(this T enumValue)
    where T : Enum
    {
        return GetList<T>();
    }

    public static IEnumerable<string> ListOfDescriptions<T>(this T enumValue)
    where T : Enum
    {
        return GetListOfDescription<T>();
    }
}
