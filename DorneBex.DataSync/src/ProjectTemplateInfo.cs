/*
 * Pairs template metadata with a project hierarchy, forwarding the template's name, color and
 * icon.
 */
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync
{
	public record ProjectTemplateInfo( TemplateInfo TemplateInfo, string[] ProjectHierarchy )
	{
		public string Name => TemplateInfo.Name;
		public string Color => TemplateInfo.Color;
		public int Icon => TemplateInfo.Icon;
	}
}
