using System.Runtime.CompilerServices;
using DorneBex.Gis.Devices.Commands;

namespace DorneBex.Gis.Devices;

public partial class CommandHandler
{
    /// <summary>
    /// The awaiter members over the pooled completion's value task.
    /// </summary>
    public sealed partial class CommandAwaiter
    {
        public bool IsCompleted => _awaiter.IsCompleted;

        public DeviceCommandResult GetResult() => _awaiter.GetResult();

        public void OnCompleted(Action continuation) => _awaiter.OnCompleted(continuation);
    }
}
