namespace InstallerUI.Engine;

public class BurnHelper
{
    /// <summary>
    /// Only the ProgramFiles6432Folder token is replaced, with a trailing backslash, e.g.
    /// "[ProgramFiles6432Folder]App" becomes "C:\Program Files\App" on 64-bit Windows; a null value
    /// throws.
    /// </summary>
    public static string InflateBuiltInVariables(string value)
    {
        const string ProgramFilesFolder = "[ProgramFiles6432Folder]";

        // Check if the string contains the value to be inflated.
        if (value.Contains(ProgramFilesFolder))
        {
            // On a 64-bit OS the native Program Files folder is used, otherwise the x86 one.
            var folder = Environment.Is64BitOperatingSystem
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\"
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\";

            return value.Replace(ProgramFilesFolder, folder);
        }
        else
        {
            // No value found so just return it
            return value;
        }
    }
}
