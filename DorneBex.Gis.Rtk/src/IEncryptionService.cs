namespace DorneBex.Gis.Rtk;

/// <summary>
/// Decrypts secrets the RTK service sends encrypted, such as the caster password.
/// </summary>
public interface IEncryptionService
{
    string Decrypt(string encrypted);
}
