using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents a composite of <see cref="IMapButtonProvider"/> implementations.
/// </summary>
[Injectable(InjectAs.Singleton)]
[Injectable<IMapButtonProvider>(InjectAs.ForwardSingleton)]
public sealed class CompositeMapButtonProvider : IMapButtonProvider
{
    private readonly IPluginRegistryServiceFacade<IMapButtonProvider> _mapButtonsFacade;
    private readonly ILogger<CompositeMapButtonProvider> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="CompositeMapButtonProvider"/> class.
    /// </summary>
    /// <param name="mapButtonsFacade">
    /// The <see cref="IPluginRegistryServiceFacade{T}"/> that manages all of the <see cref="IMapButtonProvider"/>
    /// instances.
    /// </param>
    /// <param name="logger">
    /// The <see cref="ILogger{TCategoryName}"/> instance to use for logging.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="mapButtonsFacade"/> is <see langword="null"/>.
    /// <para>-or-</para>
    /// <paramref name="logger"/> is <see langword="null"/>.
    /// </exception>
    public CompositeMapButtonProvider(IPluginRegistryServiceFacade<IMapButtonProvider> mapButtonsFacade,
        ILogger<CompositeMapButtonProvider> logger)
    {
        _mapButtonsFacade = mapButtonsFacade ?? throw new ArgumentNullException("mapButtonsFacade");
        _logger = logger ?? throw new ArgumentNullException("logger");
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<IconButtonViewModel>> GetButtons(MapProjectContext context)
    {
        var buttons = new List<IconButtonViewModel>();

        // Providers are queried one at a time in registry order, so the buttons come out grouped
        // by provider in that order.
        foreach (var buttonProvider in _mapButtonsFacade.EnabledServiceInterfaces)
        {
            // A provider that throws is logged and skipped so the others still contribute; a
            // failure yields fewer buttons, never an exception.
            try
            {
                var providerButtons = await buttonProvider.GetButtons(context);
                buttons.AddRange(providerButtons);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get buttons from provider {ButtonProvider}",
                    buttonProvider.GetType());
            }
        }

        return buttons;
    }
}
