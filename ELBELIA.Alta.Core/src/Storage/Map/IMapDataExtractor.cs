/*
 * Reads single plot values as strings: either an identifier or a trait, with an optional name
 * comparison and format settings. ValueTask return types let results complete without an extra
 * task allocation.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Alta.Map;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Storage.Map
{
    public interface IMapDataExtractor
    {
        ValueTask<string> GetIdentifierValue(IdentifierDataKey identifierDataKey, StringFilterComparison comparison = StringFilterComparison.IsExactly, string formatString = "");

        /// <summary>
        /// Only the key is required here: the comparison defaults to IsExactly and cycle to 0.
        /// </summary>
        ValueTask<string> GetTraitValue(TraitDataKey traitDataKey, StringFilterComparison traitNameComparison = StringFilterComparison.IsExactly, int cycle = 0, string formatString = "");

        /// <summary>
        /// This overload formats through the supplied device property formatter instead of a format
        /// string.
        /// </summary>
        ValueTask<string> GetTraitValue(TraitDataKey traitDataKey, IDevicePropertyValueFormatter formatter, StringFilterComparison traitNameComparison = StringFilterComparison.IsExactly, int cycle= 0);
    }
}
