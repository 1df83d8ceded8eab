/*
 * Plain immutable records with value equality that carry project, folder, subscription,
 * pending-table and template-usage data.
 */
using System;
using System.Collections.Generic;

namespace DorneBex.DataSync;

public record DeleteProjectUserRequest(
    string ProjectId,
    string ProjectUserId);

public record ChangeProjectSubscriptionRequest(
    string ProjectId,
    string SubscriptionId);

public record PendingTableInformation(
    string TableName,
    DateTimeOffset Offset);

public record PendingTableResponse(
    string TableName,
    int Count)
{
    /// <summary>
    /// Not a positional parameter, so it stays null unless an object initializer sets it; callers
    /// must handle null apart from false.
    /// </summary>
    public bool? AllDeleted { get; init; }
}

public record MoveFolderRequest(
    string PreviousFolderPath,
    string NewFolderPath,
    List<string> ProjectIds);

/// <summary>
/// Same shape as MoveFolderRequest, but record equality also compares the runtime type, so the two
/// never compare equal.
/// </summary>
public record RenameFolderRequest(
    string PreviousFolderPath,
    string NewFolderPath,
    List<string> ProjectIds);

public record DeleteFolderRequest(
    string FolderPath,
    List<string> ProjectIds);

public record MasterTemplateInUseResponse(
    int ConsumerCount,
    IReadOnlyList<string> ConsumerProjectNames);
