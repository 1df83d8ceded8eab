using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Model.Interfaces
{
    public interface ILicensingSettings
    {
        string LicensingApiUrl { get; }
        string AzureAdB2CApplicationClientId { get; }
        string AzureAdB2CAuthoritySignin { get; }
        string AzureAdB2CUserFlow { get; }
        string[] AzureAdB2CScopes { get; }
        string AzureAdB2CRedirectUri { get; }

        /// <summary>
        /// The default number of retries to make
        /// </summary>
        int DefaultRetryPolicyNumberOfTries { get; }

        /// <summary>
        /// Default in milliseconds to wait before making next request
        /// </summary>
        int DefaultRetryPolicyRetryMultipleInMilliseconds { get; }

        /// <summary>
        /// Maximum number of minutes before token expires to attempt an auto refresh. Recommended 15 min
        /// </summary>
        int TokenAutoRefreshWindowMaxInMinutes { get; }

        /// <summary>
        /// Number of retry attempts that are allowed before circuit trips. Recommended: 6
        /// </summary>
        int DefaultExceptionsAllowedBeforeBreaking { get; }

        /// <summary>
        /// The number of seconds the circuit stays open after it trips. Recommended: 120 seconds
        /// </summary>
        int DefaultDurationOfBreakInSecond { get; }

        /// <summary>
        /// Used as the fallback product when none is given, for example by trial activation.
        /// </summary>
        TargetProduct PrimaryProduct { get; }
        TargetProduct[] SecondaryProducts { get; }

        /// <summary>
        /// When false, callers are expected not to offer trial activation.
        /// </summary>
        bool AllowTrialActivation { get; }
        bool SupportsPerpetualLicenses { get; }

        /// <summary>
        /// When true, the application automatically selects the best available license
        /// on login/authentication without user intervention (e.g., BLUEDock).
        /// When false, the user is prompted to choose a license (e.g., BLUEDock1 and BLUEDock2).
        /// </summary>
        bool AutoSelectBestLicense { get; }
    }
}
