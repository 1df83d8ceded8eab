using System.Xml.Linq;

namespace InstallerUI.Engine;

/// <summary>
/// A prerequisite package of the bundle, read from a WixMbaPrereqInformation node.
/// </summary>
public class PrerequisitePackageInformation
{
    public PrerequisitePackageInformation(XElement xElement)
    {
        PackageId = xElement.Attribute("PackageId")?.Value;
    }

    /// <summary>
    /// Identifier of the prerequisite package.
    /// </summary>
    public string? PackageId { get; }
}
