/*
 * Returns the text of the first attribute whose name matches exactly, or null when none.
 */
namespace System.Xml;

public static class XmlNodeExtensions
{
    public static string? GetAttributeValueOrNull(this XmlNode node, string attributeName) 
        => node.Attributes?.OfType<XmlAttribute>().FirstOrDefault(a => a.Name == attributeName)?.InnerText;
}
