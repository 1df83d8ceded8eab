/*
 * Colors as #RRGGBB hex strings; MaterialRed is written in lowercase, the others in uppercase.
 */
namespace ELBELIA.Devices.HSeriesGG.ViewModels
{
    public static class ColorConstants
    {
        public const string Black = "#000000";
        public const string MaterialAmber = "#FFC107";
        public const string MaterialGreen = "#4CAF50";
        public const string MaterialRed = "#f44336";
        public const string White = "#FFFFFF";
    }
}
