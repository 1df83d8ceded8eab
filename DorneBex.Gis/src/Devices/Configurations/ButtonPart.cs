/*
 * Holds an optional asynchronous callback and a purpose tag; ButtonAsyncCommand awaits the
 * callback when one is set and otherwise completes at once.
 */
using System;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Configurations
{
    public class ButtonPart
    {
        public Func<Task> AsyncCommandCallback { get; set; }
        public ButtonPartPurpose Purpose { get; set; }

        public async Task ButtonAsyncCommand() {
            if (AsyncCommandCallback != null)
                await AsyncCommandCallback();
        }
    }
}
