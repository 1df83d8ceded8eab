using System.Threading.Tasks;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Provides methods for manipulating the harvest configuration configuration.
/// </summary>
public interface ITemplateLifecycle
{
    /// <summary>
    /// Creates a harvest setup configuration based on the current application settings.
    /// </summary>
    /// <returns>The current harvest configuration.</returns>
    Task<Template> CreateTemplate(CreateTemplateRequest args);

    /// <summary>
    /// Gets the current configuration without setting it as the active configuration.
    /// </summary>
    Task<Template> GetCurrentConfigurationTemplate();

    /// <summary>
    /// Configures the application options based on the provided configuration.
    /// </summary>
    Task SetActiveTemplate(Template template);
}
