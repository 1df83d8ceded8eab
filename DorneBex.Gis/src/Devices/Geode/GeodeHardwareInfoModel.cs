/*
 * Holds identity fields of a Geode unit and derives a short model code from its part description.
 */
namespace DorneBex.Gis.Devices.Geode;

public class GeodeHardwareInfoModel
{
    public string Esn { get; set; }
    public string PartDescription { get; set; }
    public string PartNumber { get; set; }
    public string SerialNumber { get; set; }

    public string GetModel()
    {
        // The upper-casing makes matching case-insensitive. A null PartDescription throws here.
        var desc = PartDescription.ToUpper();

        if (desc.Contains("GNS3"))
        {
            // The checks run in order, so a description containing both MULTI and HAS gives GNS3M.
            // A GNS3 description with none of the three words falls through to null.
            if (desc.Contains("MULTI"))
            {
                return "GNS3M";
            }

            if (desc.Contains("SINGLE"))
            {
                return "GNS3S";
            }

            if (desc.Contains("HAS"))
            {
                return "GNS3H";
            }
        }

        return null;
    }
}
