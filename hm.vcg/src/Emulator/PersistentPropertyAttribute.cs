/*
 * Only properties with PersistToFile true are saved and loaded by EmulatorStorageManager.
 */
namespace ELBELIA.Devices.VCG.Emulator;

[AttributeUsage(AttributeTargets.Property)]
public class PersistentPropertyAttribute : Attribute
{
    public PersistentPropertyAttribute(bool persistToFile = true)
    {
        PersistToFile = persistToFile;
    }

    public bool PersistToFile { get; set; }
}
