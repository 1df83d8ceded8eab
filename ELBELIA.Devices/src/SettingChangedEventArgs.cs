/*
 * Async event data naming the setting whose value changed.
 */
namespace ELBELIA.Devices
{
    public class SettingChangedEventArgs : AsyncEventArgs
    {
        public SettingChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
