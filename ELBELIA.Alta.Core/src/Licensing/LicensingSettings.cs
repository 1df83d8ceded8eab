/*
 * Supplies the licensing library's settings for this app. The endpoint, sign-in and retry values
 * are settable so they can be filled from configuration, while the trial, perpetual-license and
 * product answers are fixed in code.
 */
using DorneBex.Core;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;
namespace ELBELIA.Alta.Licensing
{
    [Injectable<ILicensingSettings>(InjectAs.Singleton)]
    public class LicensingSettings : ILicensingSettings
    {
      
        public string LicensingApiUrl { get; set; } = default!;
        public string AzureAdB2CApplicationClientId { get; set; } = default!;
        public string AzureAdB2CAuthoritySignin { get; set; } = default!;
        public string AzureAdB2CUserFlow { get; set; } = default!;
        public string[] AzureAdB2CScopes { get; set; } = default!;
        public string AzureAdB2CRedirectUri { get; set; } = default!;
        public int DefaultRetryPolicyNumberOfTries { get; set; }
        public int DefaultRetryPolicyRetryMultipleInMilliseconds { get; set; }
        public int TokenAutoRefreshWindowMaxInMinutes { get; set; }
        public int DefaultExceptionsAllowedBeforeBreaking { get; set; }
        public int DefaultDurationOfBreakInSecond { get; set; }
        /// <summary>
        /// Fixed answers: trial activation is never offered and perpetual licenses are accepted.
        /// </summary>
        public bool AllowTrialActivation => false;
        public bool SupportsPerpetualLicenses => true;

        public TargetProduct PrimaryProduct => TargetProduct.Alta;
        /// <summary>
        /// Alta is the only product here; the empty array leaves no secondary products to
        /// enumerate.
        /// </summary>
        public TargetProduct[] SecondaryProducts => Array.Empty<TargetProduct>();

        /// <summary>
        /// Filled from configuration like the values above; false leaves the choice of license to the user.
        /// </summary>
        public bool AutoSelectBestLicense { get; set; }


    }
}
