namespace DorneBex.Core.Licensing;

public partial class LicenseManager<T>
{
    /// <summary>
    /// Gives a licence without a registration number this machine's, plain and as stored, before it
    /// is sent to the server.
    /// </summary>
    protected virtual void EnforceRegistrationNumber(T license)
    {
        license.RegistrationNumber = RegistrationNumber;
        license.UnencryptedRegistrationNumber = RegistrationNumber;
    }
}
