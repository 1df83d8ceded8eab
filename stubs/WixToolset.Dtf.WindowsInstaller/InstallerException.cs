// Stand-in for WixToolset.Dtf.WindowsInstaller's InstallerException: an installation error.
namespace WixToolset.Dtf.WindowsInstaller;

public class InstallerException : Exception
{
    public InstallerException(string message) : base(message)
    {
    }
}
