/*
 * Application settings contract with three folder paths, an error-log folder path, a unit flag and
 * three skip flags, all settable, plus Refresh and Save operations.
 */
namespace ELBELIA.ServiceApp
{
    public interface IAppSettings
    {
        string ActiveGrainGageFolder { get; set; }

        string ConfigFolder { get; set; }

        string DevicesFolder { get; set; }

        string ErrorLogFolderPath { get; set; }

        bool ImperialUnits { get; set; }

        bool SkipInitialization { get; set; }

        bool SkipModuleValidation { get; set; }

        bool SkipSettingsRefresh { get; set; }

        void Refresh();

        void Save();
    }
}
