using DotNext.Threading;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents a button that opens a <see cref="HarvestButton"/> screen when clicked.
/// </summary>
/// <typeparam name="TView">
/// The type of the <see cref="IView{TViewModel}"/> that will be displayed when this button is clicked.
/// </typeparam>
/// <typeparam name="TViewModel">
/// The type of the <see cref="IViewModel"/> to set to the <see cref="IView{TViewModel}.ViewModel"/> property when this
/// button is clicked.
/// </typeparam>
public class HarvestScreenButton<TView, TViewModel> : HarvestButton
    where TView : IView<TViewModel>, new()
    where TViewModel : IViewModel
{
    /// <summary>
    /// The screen is built once, on the first click, and every later request awaits the same
    /// instance.
    /// </summary>
    private readonly AsyncLazy<IView> _lazyScreen;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Action? _onHideAction;

    /// <summary>
    /// Initializes a new instance of the <see cref="HarvestScreenButton{TView, TViewModel}"/> class.
    /// </summary>
    /// <param name="name">
    /// The name of the button displayed to users.
    /// </param>
    /// <param name="sortOrder">
    /// The sort order of this button in the menu.
    /// </param>
    /// <param name="icon">
    /// The button icon to use.
    /// </param>
    /// <param name="viewFactory">
    /// The <see cref="IViewFactory"/> that allows centralized configuration of <see cref="IView"/> instances.
    /// </param>
    /// <param name="viewModelLocator">
    /// The <see cref="IViewModelLocator"/> that resolves <see cref="IViewModel"/> instances used for data binding.
    /// </param>
    /// <param name="loggerFactory">
    /// The <see cref="ILoggerFactory"/> used to create loggers for classes used by this button.
    /// </param>
    /// <param name="onHideAction">
    /// The action to take when the <see cref="IView"/> is hidden.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="viewFactory"/> is <c>null</c>.
    /// <para>-or-</para>
    /// <paramref name="viewModelLocator"/> is <c>null</c>.
    /// <para>-or-</para>
    /// <paramref name="loggerFactory"/> is <c>null</c>.
    /// </exception>
    public HarvestScreenButton(string name, int sortOrder, ButtonIcons icon, IViewFactory viewFactory,
        IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory, Action? onHideAction = null) :
        base(loggerFactory)
    {
        // These checks run before anything else so a bad argument fails here rather than inside
        // the lazy factory on the first click.
        if (viewFactory == null)
        {
            throw new ArgumentNullException("viewFactory");
        }
        if (viewModelLocator == null)
        {
            throw new ArgumentNullException("viewModelLocator");
        }

        Name = name;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException("loggerFactory");
        _onHideAction = onHideAction;
        SortOrder = sortOrder;
        Icon = icon;

        // The factory does not run here; it runs the first time GetScreen awaits the lazy value,
        // so building the view costs nothing until the button is used.
        _lazyScreen = new AsyncLazy<IView>(async t =>
        {
            var viewBuilder = new WinViewBuilder(viewFactory, viewModelLocator);
            var harvestViewContext = ViewModels.MirusViewContext.Harvest;

            var (screen, _) = await viewBuilder
                .BuildViewWithLifecycle<TView, TViewModel>(null, null, null, harvestViewContext);
            // Screen stays unset until the first build finishes, so derived classes can see it
            // empty before the first click.
            Screen = screen;
            return screen;
        });
    }

    /// <inheritdoc/>
    public override bool IsExclusiveSelection => false;

    /// <inheritdoc/>
    public override bool IsHarvestScreenRequester => true;

    /// <inheritdoc/>
    public override string Name { get; }

    /// <summary>
    /// Gets the <see cref="IView"/> that is opened when this button is clicked.
    /// </summary>
    protected IView Screen { get; private set; }

    /// <inheritdoc/>
    protected override bool CanClick() => true;

    /// <inheritdoc/>
    protected override Task OnClick()
    {
        // A new request is made on every click, so Handled always starts false; the screen it
        // hands out is still the single lazily built one.
        var request = new HarvestScreenRequest(
            this,
            _loggerFactory.CreateLogger<HarvestScreenRequest>(),
            GetScreen,
            OnScreenHide);

        // The task completes once every hub subscriber has run; its result tells whether any
        // manager took the request.
        return request.Send();
    }

    private async Task<IView> GetScreen()
    {
        // CancellationToken.None means a caller cannot abandon the wait; a failure in the view
        // build reaches every caller through this await.

        return await _lazyScreen.WithCancellation(CancellationToken.None);
    }

    private void OnScreenHide() => _onHideAction?.Invoke();
}
