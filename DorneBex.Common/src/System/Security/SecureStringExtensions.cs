using System.Runtime.InteropServices;

namespace System.Security;

public static class SecureStringExtensions
{
    /// <summary>
    /// Converts a <see cref="SecureString"/> to an insecure <see cref="string"/>. This string will be
    /// stored in plain text!
    /// </summary>
    public static string ToInsecureString(this SecureString secureString)
    {
        // Null and empty input both give an empty string, without any unmanaged allocation.
        if (secureString is null || secureString.Length == 0)
        {
            return string.Empty;
        }

        var ptr = IntPtr.Zero;
        var insecureString = string.Empty;

        try
        {
            ptr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secureString);
            insecureString = System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr);
        }
        finally
        {
            // The unmanaged copy is zeroed and freed even if the conversion throws. The returned
            // managed string stays in memory as plain text.
            System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(ptr);
        }

        return insecureString;
    }

    /// <summary>
    /// Converts an insecure <see cref="string"/> to a <see cref="SecureString"/>.
    /// </summary>
    public unsafe static SecureString ToSecureString(this string insecureString)
    {
        if (string.IsNullOrEmpty(insecureString))
        {
            return new SecureString();
        }

        // The string is pinned so its characters can be copied without moving. The SecureString
        // keeps its own copy.
        fixed (char* chars = insecureString)
        {
            return new SecureString(chars, insecureString.Length);
        }
    }
}
