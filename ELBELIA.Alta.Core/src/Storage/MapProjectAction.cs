using DorneBex.Mvvm;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Storage;

/// <summary>
///     Action that can be performed on a project, when not yet opened.
/// </summary>
/// <param name="DisplayName">
///     Name that should be displayed in the UI
/// </param>
public record MapProjectAction(
    string DisplayName,
    AppIcon Icon,
    Func<MapProjectIdentifier, Task> Action);
