using AsyncAwaitBestPractices;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ELBELIA.Alta.Harvest;

/// <summary>
/// A partially empty <see cref="IHarvestSetupViewProvider"/>.
/// </summary>
public abstract class HarvestSetupViewProvider : IHarvestSetupViewProvider
{
    /// <summary>
    /// Store the inctance of the <see cref="IViewFactory"/>.
    /// </summary>
    private readonly IViewFactory _viewFactory;

    /// <summary>
    /// Store the instance of the <see cref="IViewModelLocator"/>.
    /// </summary>
    private readonly IViewModelLocator _viewModelLocator;

    /// <summary>
    /// Initializes a new instance of the <see cref="HarvestSetupViewProvider"/> class.
    /// </summary>
    /// <param name="viewFactory">The factory used to create views.</param>
    /// <param name="viewModelLocator">The locator used to get view models.</param>
    protected HarvestSetupViewProvider(IViewFactory viewFactory, IViewModelLocator viewModelLocator)
    {
        // Both dependencies are required, because BuildView passes them to the view builder.
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
    }

    /// <inheritdoc />
    public abstract string Caption { get; }

    /// <inheritdoc />
    public abstract bool IsValid { get; }

    /// <inheritdoc />
    public event EventHandler ValidityChanged;

    /// <inheritdoc />
    public virtual IReadOnlyList<IconButtonViewModel> Buttons { get; protected set; }

    /// <inheritdoc />
    public virtual ValueTask OnMoveNext(HarvestSetupAction setupAction)
    {
        // The default handles nothing and leaves setupAction.Handled unchanged, so the caller goes
        // on with its own navigation.
        return default;
    }

    /// <inheritdoc />
    public virtual void OnMovePrevious(HarvestSetupAction args)
    {
    }

    /// <inheritdoc />
    public virtual bool CanGoBack()
    {
        // By default a step never intercepts Back.
        return false;
    }

    /// <inheritdoc />
    public async Task<IView> BuildView()
    {
        // The view is created before the view model, and both are created on every call, so
        // subclasses see CreateViewModel run each time a view is built.
        var winViewBuilder = new WinViewBuilder(_viewFactory, _viewModelLocator);
        (var view, var task) = await winViewBuilder.InitializeViewWithLifecycle(CreateView(_viewFactory), CreateViewModel(_viewModelLocator));
        // We don't want to await this task, because we need to be able to
        // continue while we wait for the child view model to complete.
        task.SafeFireAndForget(null, false);
        // The view is returned while the lifecycle task may still be running.
        return view;
    }

    protected void RaiseValidityChanged()
    {
        // Subclasses call this whenever something that IsValid reads has changed, so the host can
        // re-query it.
        ValidityChanged?.Invoke(this, EventArgs.Empty);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises the property changed event.
    /// </summary>
    /// <param name="propertyName"></param>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sets a field value and raises the property changed event if the values are different.
    /// </summary>
    /// <typeparam name="T">The type of value to be set.</typeparam>
    /// <param name="field">The field to be set.</param>
    /// <param name="value">The new value of the field.</param>
    /// <param name="propertyName">The name of the associated property.</param>
    /// <returns>True if the property was updated, otherwise false.</returns>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // Uses the default equality for T, so setting an equal value raises no notification.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Creates the view for the harvest setup step.
    /// </summary>
    /// <param name="viewFactory">Used to create the view.</param>
    /// <returns>An instance of the view.</returns>
    protected abstract IView CreateView(IViewFactory viewFactory);

    /// <summary>
    /// Crates the view model for the harvest setup step.
    /// </summary>
    /// <param name="viewModelLocator">Used to get the view model.</param>
    /// <returns>An instance of the view model.</returns>
    protected abstract IViewModel CreateViewModel(IViewModelLocator viewModelLocator);
}
