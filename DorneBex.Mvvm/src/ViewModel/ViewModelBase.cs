using System;
using System.Reactive.Disposables;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Mvvm.ViewModel;

/// <summary>
/// Provides a base for view models.
/// </summary>
public abstract class ViewModelBase : ObservableValidator, IViewModel, INotifyPropertyChangedInjector
{
    /// <summary>
    /// 0 or 1, switched with Interlocked so Dispose runs its body at most once across threads.
    /// </summary>
    private int _disposed;
    private Microsoft.Extensions.Logging.ILogger _overrideLogger;

    /// <summary>
    /// The disposables, disposed when this instance is disposed.
    /// </summary>
    private readonly CompositeDisposable _disposables;

    /// <summary>
    /// Provides dynamic logging for inheritors, if no logger is set.
    /// </summary>
    private readonly Lazy<ILogger> _dynamicLogger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
    /// </summary>
    protected ViewModelBase()
    {
        _disposables = [];
        // Resolved only on first use, when no logger was supplied; falls back to a null logger if
        // Mvvm.Current is null.
        _dynamicLogger = new Lazy<ILogger>(() =>
            Mvvm.Current?.Ioc.Get<ILoggerFactory>().CreateLogger<ViewModelBase>() ?? NullLogger<ViewModelBase>.Instance);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
    /// </summary>
    protected ViewModelBase(ILoggerFactory loggerFactory)
    {
        _disposables = [];
        _dynamicLogger = new Lazy<ILogger>(() =>
            Mvvm.Current?.Ioc.Get<ILoggerFactory>().CreateLogger<ViewModelBase>() ?? NullLogger<ViewModelBase>.Instance);
        // Named after the runtime type, so subclasses log under their own category.
        _overrideLogger = loggerFactory.CreateLogger(GetType());
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
    /// </summary>
    /// <param name="logger">
    /// The logger.
    /// </param>
    protected ViewModelBase(ILogger logger)
    {
        _disposables = [];
        _dynamicLogger = new Lazy<ILogger>(() =>
            Mvvm.Current?.Ioc.Get<ILoggerFactory>().CreateLogger<ViewModelBase>() ?? NullLogger<ViewModelBase>.Instance);
        _overrideLogger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets the logger.
    /// </summary>
    public ILogger Logger
    {
        // A set override always wins over the lazily resolved logger.
        get => _overrideLogger ?? _dynamicLogger.Value;
        protected set => _overrideLogger = value;
    }

    #region Implementation of INotifyPropertyChangedInjector
    void INotifyPropertyChangedInjector.InjectRaisePropertyChanged(string propertyName)
        => OnPropertyChanged(propertyName);
    #endregion

    #region Implementation of IDisposable
    /// <summary>
    /// Gets whether the object has been disposed.
    /// </summary>
    public bool IsDisposed => Interlocked.CompareExchange(ref _disposed, 1, 1) == 1;

    /// <summary>
    /// Disposes of this object.
    /// </summary>
    public void Dispose()
    {
        // A second or concurrent call returns here, so Dispose(bool) and Disposed run once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Occurs when the object is disposed.
    /// </summary>
    public event EventHandler Disposed;
    #endregion

    /// <summary>
    /// Adds the specified disposable for disposal when this instance is disposed.
    /// </summary>
    /// <param name="disposable">
    /// The disposable.
    /// </param>
    protected internal void AddDisposable(IDisposable disposable)
    {
        _disposables.Add(disposable);
    }

    /// <summary>
    /// Releases resources held by the object.
    /// </summary>
    /// <param name="disposing">
    /// Whether or not to dispose of resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Dispose of all disposables.
            _disposables.Dispose();

            // Raised after the disposables are released.
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Overrides the logger instance.
    /// </summary>
    /// <param name="logger">
    /// The logger to use.
    /// </param>
    protected void OverrideLogger(Microsoft.Extensions.Logging.ILogger logger)
    {
        _overrideLogger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
}
