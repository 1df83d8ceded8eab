using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
///     Helper class for getting attribute information for an enum.
/// </summary>
public static class EnumExtension
{
    /// <summary>
    ///     Gets the attribute of the give type.
    /// </summary>
    /// <typeparam name="T"> The type of attribute to request. </typeparam>
    /// <param name="value"> The enum value in which to call with. </param>
    /// <returns> The attribute, or null if none is found. </returns>
    public static T GetAttribute<T>(this Enum value) where T : Attribute
    {
        // Looks the value up by name, so a combined or undefined value makes GetMember return
        // nothing and memInfo[0] throws.
        var type = value.GetType();
        var memInfo = type.GetMember(value.ToString());
        var attributes = memInfo[0].GetCustomAttributes(typeof(T), false);
        // Attributes are not inherited here; when none is found, the result is null.
        return (T)attributes.FirstOrDefault();
    }

    /// <summary>
    ///     Returns the description from the Description Attribute for an enum.
    /// </summary>
    /// <param name="value"> The enum value to convert. </param>
    /// <returns> The description for the enum. </returns>
    public static string ToDescription(this Enum value)
    {
        var descriptionAttribute = value.GetAttribute<DescriptionAttribute>();
        // Falls back to the enum's name when no Description attribute exists.
        return descriptionAttribute != null ? descriptionAttribute.Description : value.ToString();
    }

    /// <summary>
    ///     Returns the name from the Display attribute if it exists, otherwise returns the enum as a string.
    /// </summary>
    /// <param name="value"> The enum value to convert. </param>
    /// <returns> The display name for the enum. </returns>
    public static string ToDisplayName(this Enum value)
    {
        var displayAttribute = value.GetAttribute<DisplayAttribute>();
        // A Display attribute without a Name still falls back to the enum's name.
        return displayAttribute != null ? displayAttribute.Name??value.ToString() : value.ToString();
    }
}
