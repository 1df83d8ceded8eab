using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Helpers for trait names that carry a repetitive id after the last colon.
/// </summary>
public static class TraitExtensions
{
    /// <summary>
    /// Deconstructs the trait name into actual name and repetitive id.
    /// </summary>
    /// <returns>A tuple containing the trait name and repetitive id.</returns>
    /// <remarks>
    /// Trait name passed in that is not able to be deconstructed will have <see cref="RepetitiveId.None"/> used.
    /// </remarks>
    public static (string name, RepetitiveId repetitiveId) DeconstructTraitName(this Trait trait)
    {
        return DeconstructName(trait.Name);
    }

    /// <summary>
    /// Deconstructs the trait name into actual name and repetitive id.
    /// </summary>
    /// <param name="name">The name to deconstruct.</param>
    /// <returns>A tuple containing the trait name and repetitive id.</returns>
    public static (string name, RepetitiveId repetitiveId) DeconstructTraitName(string name)
    {
        return DeconstructName(name);
    }

    private static (string name, RepetitiveId repetitiveId) DeconstructName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // The last colon is used, so earlier colons stay part of the name; "A:B:x" splits into
        // "A:B" and "x".
        var splitPosition = name.LastIndexOf(':');
        if (splitPosition < 0)
        {
            return (name, RepetitiveId.None);
        }

        var repetitivePart = name[(splitPosition + 1)..];
        // If the part after the colon does not parse, the whole name, colon included, is returned
        // with RepetitiveId.None.
        if (RepetitiveId.TryParse(repetitivePart, out var repetitiveId))
        {
            return (name[..splitPosition], repetitiveId!.Value);
        }

        return (name, RepetitiveId.None);
    }
}
