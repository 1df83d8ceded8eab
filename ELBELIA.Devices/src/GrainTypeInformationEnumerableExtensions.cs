using System.Collections.Generic;
using System.Linq;
using DorneBex.Core;

namespace ELBELIA.Devices;

/// <summary>   Several extensions to prepend a <see cref="GrainTypeInformation">None Option</see> model to an
///             enumerable list of <see cref="GrainTypeInformation">GrainTypeInformation</see>. </summary>

public static class GrainTypeInformationEnumerableExtensions
{
    /// <summary>
    /// Adds a <see cref="GrainTypeInformation"/> item representing "None" to the beginning of the given
    /// collection of grain models if it's not already present.
    /// </summary>
    /// <param name="grainTypeInformation">
    /// The collection of <see cref="GrainTypeInformation"/> representing grain models.
    /// </param>
    /// <returns>
    /// An <see cref="IEnumerable{GrainTypeInformation}"/> where the first item is a grain model named
    /// "None".
    /// </returns>
    public static IEnumerable<GrainTypeInformation> WithNone(this IEnumerable<GrainTypeInformation> grainTypeInformation)
    {
        // Distinct uses GrainModel equality, so a None entry already in the list is removed as a
        // duplicate and the prepended None stays first.
        return grainTypeInformation
              .StartWith(new GrainTypeInformation(GrainModel.None, GrainModel.None.GetInvariantName()))
              .Distinct();
    }
}
