/*
 * Lists license states; NotLicensed comes first, so it is the value 0 and the default of an
 * uninitialized field.
 */
namespace ELBELIA.Alta.Plugins.Licensing
{
    public enum PluginLicenseState
    {
        NotLicensed,
        Active,
        Expired
    }
}
