/*
 * Checks that ProjectTemplateCache passes template settings through to its Template. The hierarchy
 * built from TemplateData comes back as the Site id, Srid and vertical datum keep their values,
 * and the geoid model is the same instance.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync.Tests;

public class ProjectTemplateCacheTests
{
    [Fact]
    public void The_cached_template_keeps_its_template_data_and_coordinate_settings()
    {
        var site = new RecordType("Site", 1, "#ff0000");
        var colour = new Trait("Colour", DataType.String);
        var geoid = new GeoidModelReference("g1", "Geoid 1");
        var template = new ProjectTemplate(new TemplateInfo("Survey", 1, "#ffffff"), [site], [colour], [new RecordTypeTrait(site, colour)])
        {
            TemplateData = [TemplateData.CreateProjectHierarchyLevel(site)],
            Srid = 32633,
            VerticalDatum = VerticalDatum.GeoidModel,
            GeoidModel = geoid,
        };

        var cached = new ProjectTemplateCache(template).Template;

        Assert.Equal([site.Id], cached.ProjectHierarchy);
        Assert.Equal(32633, cached.Srid);
        Assert.Equal(VerticalDatum.GeoidModel, cached.VerticalDatum);
        // Same checks identity, so the cache must hold the very reference it was given.
        Assert.Same(geoid, cached.GeoidModel);
    }
}
