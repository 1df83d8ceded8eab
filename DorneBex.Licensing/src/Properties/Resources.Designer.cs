using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace DorneBex.Licensing.Properties;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
[DebuggerNonUserCode]
public class Resources
{
	private static ResourceManager resourceMan;

	private static CultureInfo resourceCulture;

	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public static ResourceManager ResourceManager
	{
		get
		{
			if (resourceMan == null)
			{
				ResourceManager resourceManager = new ResourceManager("DorneBex.Licensing.Properties.Resources", typeof(Resources).Assembly);
				resourceMan = resourceManager;
			}
			return resourceMan;
		}
	}

	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public static CultureInfo Culture
	{
		get
		{
			return resourceCulture;
		}
		set
		{
			resourceCulture = value;
		}
	}

	public static string Cancel => ResourceManager.GetString("Cancel", resourceCulture);

	public static string Dismiss => ResourceManager.GetString("Dismiss", resourceCulture);

	public static string LicenseFlowManager_AuthenticatingUserProgressText => ResourceManager.GetString("LicenseFlowManager_AuthenticatingUserProgressText", resourceCulture);

	public static string LicenseFlowManager_CannotRetrieveListOfDevices => ResourceManager.GetString("LicenseFlowManager_CannotRetrieveListOfDevices", resourceCulture);

	public static string LicenseFlowManager_CouldNotActivateSelectedLicense => ResourceManager.GetString("LicenseFlowManager_CouldNotActivateSelectedLicense", resourceCulture);

	public static string LicenseFlowManager_DeactivateDevice => ResourceManager.GetString("LicenseFlowManager_DeactivateDevice", resourceCulture);

	public static string LicenseFlowManager_DeviceLimitReached => ResourceManager.GetString("LicenseFlowManager_DeviceLimitReached", resourceCulture);

	public static string LicenseFlowManager_DeviceLimitReachedDeactivateAnotherDevice => ResourceManager.GetString("LicenseFlowManager_DeviceLimitReachedDeactivateAnotherDevice", resourceCulture);

	public static string LicenseFlowManager_ExpiringLicenses => ResourceManager.GetString("LicenseFlowManager_ExpiringLicenses", resourceCulture);

	public static string LicenseFlowManager_FailedToValidateLicense => ResourceManager.GetString("LicenseFlowManager_FailedToValidateLicense", resourceCulture);

	public static string LicenseFlowManager_FailedToValidateLicenseAlertText => ResourceManager.GetString("LicenseFlowManager_FailedToValidateLicenseAlertText", resourceCulture);

	public static string LicenseFlowManager_LicenseHasExpired => ResourceManager.GetString("LicenseFlowManager_LicenseHasExpired", resourceCulture);

	public static string LicenseFlowManager_LicenseRemotelyDeativated => ResourceManager.GetString("LicenseFlowManager_LicenseRemotelyDeativated", resourceCulture);

	public static string LicenseFlowManager_LicenseSuccessfullyActivated => ResourceManager.GetString("LicenseFlowManager_LicenseSuccessfullyActivated", resourceCulture);

	public static string LicenseFlowManager_LicenseWillExpireMessage => ResourceManager.GetString("LicenseFlowManager_LicenseWillExpireMessage", resourceCulture);

	public static string LicenseFlowManager_MultipleLicensesExpireSoonAlertMessage => ResourceManager.GetString("LicenseFlowManager_MultipleLicensesExpireSoonAlertMessage", resourceCulture);

	public static string LicenseFlowManager_NoLicensesAssociatedWithThisAccount => ResourceManager.GetString("LicenseFlowManager_NoLicensesAssociatedWithThisAccount", resourceCulture);

	public static string LicenseFlowManager_NoLicensesFound => ResourceManager.GetString("LicenseFlowManager_NoLicensesFound", resourceCulture);

	public static string LicenseFlowManager_NoValidLicensesAvailable => ResourceManager.GetString("LicenseFlowManager_NoValidLicensesAvailable", resourceCulture);

	public static string LicenseFlowManager_PerpetualLicenseMessage => ResourceManager.GetString("LicenseFlowManager_PerpetualLicenseMessage", resourceCulture);

	public static string LicenseFlowManager_ShowLicenses => ResourceManager.GetString("LicenseFlowManager_ShowLicenses", resourceCulture);

	public static string LicenseFlowManager_StartTrial => ResourceManager.GetString("LicenseFlowManager_StartTrial", resourceCulture);

	public static string LicenseFlowManager_TrialActivationFailed => ResourceManager.GetString("LicenseFlowManager_TrialActivationFailed", resourceCulture);

	public static string LicenseFlowManager_TrialActivationFailedAlertText => ResourceManager.GetString("LicenseFlowManager_TrialActivationFailedAlertText", resourceCulture);

	public static string LicenseFlowManager_TrialSuccessfullyActivated => ResourceManager.GetString("LicenseFlowManager_TrialSuccessfullyActivated", resourceCulture);

	public static string AccountDeletion_ConfirmCaption => ResourceManager.GetString("AccountDeletion_ConfirmCaption", resourceCulture);

	public static string AccountDeletion_ConfirmMessage => ResourceManager.GetString("AccountDeletion_ConfirmMessage", resourceCulture);

	public static string AccountDeletion_DeleteButton => ResourceManager.GetString("AccountDeletion_DeleteButton", resourceCulture);

	public static string AccountDeletion_Processing => ResourceManager.GetString("AccountDeletion_Processing", resourceCulture);

	public static string AccountDeletion_MarkedForDeletion => ResourceManager.GetString("AccountDeletion_MarkedForDeletion", resourceCulture);

	public static string Account_CannotAddOffline => ResourceManager.GetString("Account_CannotAddOffline", resourceCulture);

	public static string Account_CannotDeleteOffline => ResourceManager.GetString("Account_CannotDeleteOffline", resourceCulture);

	public static string License_CannotRefreshListOffline => ResourceManager.GetString("License_CannotRefreshListOffline", resourceCulture);

	public static string License_CannotDeactivateOffline => ResourceManager.GetString("License_CannotDeactivateOffline", resourceCulture);

	public static string Trial_CannotActivateOffline => ResourceManager.GetString("Trial_CannotActivateOffline", resourceCulture);

	internal Resources()
	{
	}
}
