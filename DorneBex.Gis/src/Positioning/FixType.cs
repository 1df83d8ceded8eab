/*
 * Fix types; Unknown is zero though declared last, and NotAvailable is 1.
 */
namespace DorneBex.Gis.Positioning;

public enum FixType
{
    NotAvailable = 1,
    TwoDimensional = 2,
    ThreeDimensional = 3,
    Unknown = 0,
}
