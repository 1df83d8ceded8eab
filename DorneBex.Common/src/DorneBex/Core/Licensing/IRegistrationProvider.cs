namespace DorneBex.Core.Licensing;

/// <summary>
/// Supplies machine identity and registration data used to check a licence's unlock code.
/// </summary>
public interface IRegistrationProvider
{
	string GetMachineId();
	string GetMachineName();
	string GetRegistrationNumber();
	/// <summary>
	/// The key the stored licence is encrypted with for this registration number.
	/// </summary>
	string GetRegistrationNumberEncryptionKey();
	bool IsUnlockCodeValid(ILicense license);
}
