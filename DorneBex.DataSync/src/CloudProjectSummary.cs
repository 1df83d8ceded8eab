using System;

namespace DorneBex.DataSync;

/// <summary>
/// Summary information about a cloud project
/// </summary>
public record CloudProjectSummary(string Id, string Name, string OwnerEmail, DateTimeOffset CreatedAt);
