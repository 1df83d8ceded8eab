/*
 * Holds two flags for listing projects: whether to include unregistered projects and whether to
 * use a cache.
 */
namespace ELBELIA.Alta.Storage
{
	public record ProjectListOptions(bool IncludeUnregisteredProjects, bool UseCache);
}
