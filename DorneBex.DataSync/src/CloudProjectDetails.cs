using System;

namespace DorneBex.DataSync;

/// <summary>
/// Information about a cloud project
/// </summary>
public record CloudProjectDetails(string Id, string Name, string SubscriptionId, int Icon, string Color, string Path, DateTimeOffset CreatedAt, string? MetaData = null, bool IsMasterTemplate = false, string? MasterTemplateProjectId = null, string? MasterTemplateName = null, string? Location = null);
