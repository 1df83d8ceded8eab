using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents the view model base class for a view model that is used to create a view that is used to import
/// a map from an activated plugin that supports mapping.
/// </summary>
/// <remarks>
/// <para>
/// A concrete implementation of the <see cref="ImportViewModel"/> class is used to create a view that is used to
/// import a map from an activated plugin that supports mapping. The view model is used to create the view and to
/// configure the import process. The view model is then used to call the <see cref="Proceed"/> method to import the
/// map.
/// </para>
/// <para>
/// The <see cref="Proceed"/> method is called when the user clicks the "Next" button. The method should return
/// <see langword="true"/> if the import process is successful and <see langword="false"/> otherwise.
/// </para>
/// </remarks>
public abstract partial class ImportViewModel : ViewModelBase
{
    /// <summary>
    /// The view is created once, on first access to View, and dropped on dispose.
    /// </summary>
    private IView? _view;

    [ObservableProperty]
    private string _description;

    /// <summary>
    /// The map name is validated against Required, and ValidateConfiguration reports the result.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(
        ErrorMessageResourceName = "NewMapViewModel_this_Map_Name_Required",
        ErrorMessageResourceType = typeof(Properties.Resource))]
    private string _mapName;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImportViewModel"/> class.
    /// </summary>
    /// <param name="parent">
    /// The <see cref="ImportMapViewModel"/> that is the parent of this <see cref="ImportViewModel"/>.
    /// </param>
    /// <param name="logger">
    /// The <see cref="ILogger{TCategoryName}"/> instance to use for logging.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="parent"/> is <see langword="null"/>.
    /// </exception>
    protected ImportViewModel(ImportMapViewModel parent, ILogger<ImportViewModel> logger) : base(logger)
    {
        // Both constructors take the view factory from the parent so that derived views are built
        // by the same factory.
        Parent = parent ?? throw new ArgumentNullException("parent");
        ViewFactory = Parent.ViewFactory;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImportViewModel"/> class.
    /// </summary>
    /// <param name="parent">
    /// The <see cref="ImportMapViewModel"/> that is the parent of this <see cref="ImportViewModel"/>.
    /// </param>
    /// <param name="loggerFactory">
    /// The <see cref="ILoggerFactory"/> instance to use for creating the <see cref="ILogger"/> instance.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="parent"/> is <see langword="null"/>.
    /// </exception>
    protected ImportViewModel(ImportMapViewModel parent, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        Parent = parent ?? throw new ArgumentNullException("parent");
        ViewFactory = Parent.ViewFactory;
    }

    /// <summary>
    /// Gets a value indicating whether the import process can proceed.
    /// </summary>
    public abstract bool CanProceed();

    /// <summary>
    /// Gets the view associated with this view model.
    /// </summary>
    public IView View => _view ??= CreateViewInternal();

    /// <summary>
    /// Gets the parent <see cref="ImportMapViewModel"/> instance.
    /// </summary>
    public ImportMapViewModel Parent { get; }

    /// <summary>
    /// Gets the <see cref="IViewFactory"/> instance used to create the view.
    /// </summary>
    protected IViewFactory ViewFactory { get; }

    /// <inheritdoc cref="IDisposable.Dispose()"/>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // After disposal, reading View again calls CreateView and builds a new view.
        _view = null;
    }

    /// <summary>
    /// Creates the view associated with this view model.
    /// </summary>
    protected abstract IView CreateView();

    /// <summary>
    /// Called when the dialog is closing.
    /// </summary>
    /// <param name="cancelArgs">
    /// The cancel arguments.
    /// </param>
    public virtual void OnClose(CancelEventArgs cancelArgs) { }

    /// <summary>
    /// Proceed operation.
    /// </summary>
    /// <param name="importFile">
    /// The selected import file.
    /// </param>
    /// <returns>
    /// Boolean result.
    /// </returns>
    public virtual Task<bool> Proceed(FilePath importFile) => Task.FromResult(false);

    /// <summary>
    /// Validate the configurable parts of the UI.
    /// </summary>
    /// <returns>
    /// Boolean value indicating if there are errors or not.
    /// </returns>
    public virtual bool ValidateConfiguration()
    {
        // Every property is validated, not only those edited so far, so errors show even on fields
        // left untouched.
        ValidateAllProperties();

        return !HasErrors;
    }

    private IView CreateViewInternal()
    {
        var view = CreateView();

        // A view that already has a view model keeps it; only an unbound view is bound to this
        // instance.
        if (view is not null && view.ViewModel is null)
        {
            view.BindViewModel(this);
        }

        // The null-forgiving operator only silences the compiler; if CreateView returns null, View
        // stays null and the factory is tried again on the next read.
        return view!;
    }
}
