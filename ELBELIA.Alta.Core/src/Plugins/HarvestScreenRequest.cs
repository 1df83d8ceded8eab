using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents a request for a <see cref="IView"/> to be displayed using an available <see cref="IHarvestScreenManager"/>.
/// </summary>
public class HarvestScreenRequest
{
    private readonly ILogger _logger;
    private readonly Action? _onHideAction;
    private readonly Func<Task<IView>> _showScreenFunction;

    /// <summary>
    /// Initializes a new instance of the <see cref="HarvestScreenRequest"/> class.
    /// </summary>
    /// <param name="button">
    /// The <see cref="HarvestButton"/> requesting to display its screen.
    /// </param>
    /// <param name="logger">
    /// The <see cref="ILogger"/> to use for logging.
    /// </param>
    /// <param name="showScreenFunction">
    /// An function that yields the <see cref="IView"/> instance to show as part of the request.
    /// </param>
    /// <param name="onHideAction">
    /// An optional delegate that is invoked when the screen is hidden.
    /// <para>
    /// This parameter is not required and may be <see langword="null"/>.
    /// </para>
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="button"/> is <see langword="null"/>.
    /// <para>-or-</para>
    /// <paramref name="showScreenFunction"/> is <see langword="null"/>.
    /// <para>-or-</para>
    /// <paramref name="logger"/> is <see langword="null"/>.
    /// </exception>
    public HarvestScreenRequest(HarvestButton button, ILogger<HarvestScreenRequest> logger,
        Func<Task<IView>> showScreenFunction, Action? onHideAction)
    {
        // The hide action is optional; the other three arguments throw on null.
        Button = button ?? throw new ArgumentNullException("button");
        _logger = logger ?? throw new ArgumentNullException("logger");
        _showScreenFunction = showScreenFunction ?? throw new ArgumentNullException("showScreenFunction");
        _onHideAction = onHideAction;
    }

    /// <summary>
    /// Gets the <see cref="HarvestButton"/> that requests to display its screen.
    /// </summary>
    public HarvestButton Button { get; }

    /// <summary>
    /// Gets a value indicating whether this request has been handled.
    /// </summary>
    public bool Handled => Handler is not null;

    /// <summary>
    /// Gets the <see cref="IHarvestScreenManager"/> that handled this request, if all.
    /// </summary>
    public IHarvestScreenManager? Handler { get; private set; }

    /// <summary>
    /// Gets the <see cref="IView"/> to be displayed.
    /// </summary>
    public Task<IView> GetScreen() => _showScreenFunction.Invoke();

    /// <summary>
    /// Handles the request.
    /// </summary>
    /// <param name="handler">
    /// The <see cref="IHarvestScreenManager"/> that handles the request.
    /// </param>
    public void HandleRequest(IHarvestScreenManager handler)
    {
        // A request handled twice is logged but not refused: the last handler wins and replaces
        // the first.
        if (Handled)
        {
            _logger.LogWarning("Harvest screen request made by {Button} that was already handled previously",
                Button.Name);
        }

        Handler = handler;
    }

    /// <summary>
    /// Hides the screen associated with this request.
    /// </summary>
    public void Hide() => _onHideAction?.Invoke();

    /// <summary>
    /// Sends this request for processing by all registrants to the <see cref="HarvestScreenHub"/>.
    /// </summary>
    /// <returns>
    /// A task whose result is <see langword="true"/> if this request is handled by an <see cref="IHarvestScreenManager"/>;
    /// otherwise <see langword="false"/>.
    /// </returns>
    public async Task<bool> Send()
    {
        // Handled is read only after every hub subscriber has completed.
        await HarvestScreenHub.Send(this);

        return Handled;
    }
}
