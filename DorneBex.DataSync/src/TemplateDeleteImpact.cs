#nullable enable

using System.Collections.Generic;

namespace DorneBex.DataSync;

/// <summary>
/// Blast radius for an Archive or Hard Delete action against a project template or a template trait.
/// </summary>
public record TemplateDeleteImpact(
    TemplateItemType ItemType,
    string ItemId,
    int AffectedConsumerProjectCount,
    int AffectedRecordCount,
    int AffectedLinkCount,
    int AffectedTraitDataCount,
    int AffectedTemplateDataCount,
    IReadOnlyList<TemplateDeleteImpactPerProject> PerProject
);
