namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Storage.System;
using DorneBex.Mvvm;

/// <summary>
/// Describes a request to open a map project.
/// </summary>
public record OpenMapRequest
    (
    MapProjectIdentifier Identifier,
    bool AllowDownload = false,
    IProgressNotifier ProgressNotifier = null!
    );
