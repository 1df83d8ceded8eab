/*
 * Builds the fixed set of three actuator modules on a VCG firmware device, at bus addresses 0x40
 * to 0x42, numbered 1 to 3 in their display names. Each module shares the injected firmware device
 * and logger factory and has one unsupported system setting unregistered. The modules are returned
 * ordered by address.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;
using Microsoft.Scripting.Utils;

namespace ELBELIA.Devices.VCG
{
    public class ActuatorModuleProvider : IActuatorModuleProvider<IActuatorModule>
    {
        public ActuatorModuleProvider(IVCGFirmwareDevice firmwareDevice,
            ILoggerFactory loggerFactory)
        {
            _firmwareDevice = firmwareDevice;
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public IReadOnlyList<IActuatorModule> CreateActuatorModules()
        {
            IList<IActuatorModule> items = new List<IActuatorModule>();

            byte firstModuleAddress = 0x40;
            byte firstModuleNumber = 1;

            // Address and number advance together, so 0x40 gets number 1 and 0x42 gets number 3.
            // The bound is compared as an int, so the loop runs three times and stops once the
            // address reaches 0x43.
            for (byte moduleAddress = firstModuleAddress, moduleNumber = firstModuleNumber;
                moduleAddress <= firstModuleAddress + 2; moduleAddress++, moduleNumber++)
            {
                var module = new ActuatorModule(
                    firmwareDevice: _firmwareDevice,
                    name: string.Format(ELBELIA.Devices.Properties.Resource.ActuatorModuleNameFormat, moduleNumber),
                    address: moduleAddress,
                    loggerFactory: _loggerFactory);

                // Disable settings that aren't supported by this module
                module.UnregisterSetting(module.SystemSettings.HaltOnLimitSwitchTimeout);

                items.Add(module);
            }

            // Ensure the modules are always sorted by address
            items = items.ToSortedList((moduleA, moduleB) => moduleA.Address.CompareTo(moduleB.Address));

            return (IReadOnlyList<IActuatorModule>)items;
        }

        private readonly IVCGFirmwareDevice _firmwareDevice;
        private readonly ILoggerFactory _loggerFactory;
    }
}
