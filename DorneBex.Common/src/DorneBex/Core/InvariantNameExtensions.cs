/*
 * Lets enum fields declare a fixed name through an attribute, with ToString as the fallback when
 * none is found.
 */
namespace DorneBex.Core;

[AttributeUsage(AttributeTargets.Field)]
public class InvariantNameAttribute(string invariantName) : Attribute
{
   public string InvariantName { get; } = invariantName;
}

public static class InvariantNameExtensions
{
    public static string GetInvariantName(this Enum enumValue)
    {
        return enumValue.GetCustomAttribute<InvariantNameAttribute>()?.InvariantName ?? enumValue.ToString();
    }
}
