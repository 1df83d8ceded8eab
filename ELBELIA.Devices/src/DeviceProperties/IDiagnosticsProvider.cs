/*
 * Groups a device's diagnostic properties by category and turns diagnostics on and off
 * asynchronously. IsDiagnosticsEnabled gives the current state, and the DiagnosticsEnabled and
 * DiagnosticsDisabled events are declared for those changes. A settable diagnostic logger is held
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Devices.DeviceProperties;

public interface IDiagnosticsProvider
{
    IDiagnosticLogger DiagnosticLogger { get; set; }

    IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>> Diagnostics { get; }

    bool IsDiagnosticsEnabled { get; }

    event EventHandler? DiagnosticsDisabled;

    event EventHandler? DiagnosticsEnabled;

    Task DisableDiagnostics();

    Task EnableDiagnostics();
}
