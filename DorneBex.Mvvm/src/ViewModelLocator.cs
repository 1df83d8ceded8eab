/*
 * Creates, caches and disposes view models per view context. GetViewModel builds a ViewModelKey
 * from context, token and type, returns a cached match if one exists, and otherwise asks the
 * factory for a new instance and caches it unless the context is None. Cleanup is driven by the
 * static ViewContextHub event subscribed in the constructor: each request disposes and removes one
 * context's entries, or all of them for Application. DisposeAsync unsubscribes and disposes every
 * cached view model.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace DorneBex.Mvvm;

public class ViewModelLocator : IAsyncDisposable, IViewModelLocator
{
    /// <summary>
    /// Cache of live view models; keys compare by type plus context and token, with the ANY context
    /// matching any context of the same type.
    /// </summary>
    private readonly ConcurrentDictionary<ViewModelKey, IViewModel> _viewModels = new();
    private readonly IViewModelFactory _viewModelFactory;

    public ViewModelLocator(
        IViewModelFactory viewModelFactory,
        ILogger<ViewModelLocator> logger)
    {
        _viewModelFactory = viewModelFactory ?? throw new ArgumentNullException(nameof(viewModelFactory));

        Logger = logger;

        // The static event holds a reference to this locator until DisposeAsync removes the
        // handler.
        ViewContextHub.ViewContextCleaning += WhenViewContextIsCleaning;
    }

    protected ILogger Logger { get; }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsync(true).ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Adapts the typed on-create action to IDisposable by casting, and casts the result back to T.
    /// </summary>
    public T GetViewModel<T>(ViewContext context, bool newInstance = true, Func<T, ViewContext>? onCreateAction = null)
        where T : IDisposable
    {
        return (T)GetViewModel(
            typeof(T),
            context,
            newInstance,
            onCreateAction != null ? vm => onCreateAction((T)vm) : null);
    }

    public IViewModel GetViewModel(
        Type viewModelType,
        ViewContext context,
        bool newInstance = true,
        Func<IDisposable, ViewContext>? onCreateAction = null)
    {
        // A fresh token makes the key unique, so newInstance true never hits the cache for a
        // specific context; Guid.Empty lets repeated calls with the same context and type share
        // one instance.
        Guid uniqueToken = newInstance ? Guid.NewGuid() : Guid.Empty;

        var key = new ViewModelKey(context, uniqueToken, viewModelType);

        if (_viewModels.TryGetValue(key, out IViewModel? viewModel))
            return viewModel;

        // An ANY key hashes by type only while other keys also hash context and token, so the
        // lookup above can miss; this scan uses Equals and returns the first cached view model of
        // that type in any context.
        if (context == ViewContext.Any)
        {
            foreach (var vmKeypair in _viewModels)
                if (vmKeypair.Key.Equals(key))
                    return vmKeypair.Value;
        }

        var instance = _viewModelFactory.CreateViewModel(viewModelType);

        // None-context view models are returned uncached, so the locator never disposes them.
        if (context == ViewContext.None)
            return instance;

        if (context == ViewContext.Any)
        {
            if (onCreateAction == null)
                throw new InvalidOperationException(
                    "If the ANY context is being used it must provide an on create action that returns the default view context.  The context is not assumed.");

            // The key's context comes from the action's result; for example, vm =>
            // ViewContext.Application caches the new instance under Application rather than ANY.
            key = new ViewModelKey(onCreateAction(instance), uniqueToken, viewModelType);
        }

        onCreateAction?.Invoke(instance);

        _ = _viewModels.TryAdd(key, instance);

        return instance;
    }

    /// <summary>
    /// Reverse lookup by value equality over the whole cache; null when the view model is null or
    /// not cached.
    /// </summary>
    public ViewContext? GetViewContext(IDisposable viewModel)
    {
        if (viewModel == null || _viewModels == null)
            return null;

        if (_viewModels == null) return null;

        foreach (var pair in _viewModels)
        {
            if (pair.Value.Equals(viewModel))
                return pair.Key.Context;
        }

        return null;
    }

    protected virtual async ValueTask DisposeAsync(bool disposing)
    {
        if (disposing)
        {
            ViewContextHub.ViewContextCleaning -= WhenViewContextIsCleaning;

            // Every cached view model is disposed before the cache is cleared, then the static
            // WorkingMessage cleanup runs.
            foreach (IViewModel viewModel in _viewModels.Values) await DisposeViewModel(viewModel).ConfigureAwait(false);

            _viewModels.Clear();

            WorkingMessage.Cleanup();
        }
    }

    private async ValueTask CleanSpecificContext(ViewContext viewContext)
    {
        // Keys are copied to a list first, so the set to remove is fixed before any awaited
        // disposal runs.
        var toBeRemoved = _viewModels.Keys.Where(key => key.Context == viewContext).ToList();

        foreach (var key in toBeRemoved)
        {
            if (_viewModels.TryRemove(key, out IViewModel? viewModel))
                await DisposeViewModel(viewModel).ConfigureAwait(false);
        }
    }

    private async ValueTask CleanUpContext(ViewContext viewContext)
    {
        // Application clears everything; CleanOnMain also sweeps entries stored under ANY; any
        // other context clears only its own entries.
        if (viewContext == ViewContext.Application)
        {
            foreach (IViewModel viewModel in _viewModels.Values)
                await DisposeViewModel(viewModel).ConfigureAwait(false);

            _viewModels.Clear();
        }
        else
        {
            if (viewContext == ViewContext.CleanOnMain)
                await CleanSpecificContext(ViewContext.Any).ConfigureAwait(false);

            await CleanSpecificContext(viewContext).ConfigureAwait(false);
        }
    }

    private async ValueTask DisposeViewModel(IDisposable viewModel)
    {
        if (viewModel is IAsyncDisposable asyncDisposable)
            await asyncDisposable.DisposeAsync().ConfigureAwait(false);
        else
            viewModel.Dispose();
    }

    /// <summary>
    /// An event handler must return void, so the async cleanup is passed through the event args'
    /// HandleAsync.
    /// </summary>
    private async void WhenViewContextIsCleaning(object? sender, ViewContextCleanEventArgs e)
    {
        await e.HandleAsync(() => CleanUpContext(e.Context));
    }

    private class ViewModelKey
    {
        private readonly Guid _token;
        private readonly Type? _type;

        public ViewModelKey(ViewContext context, Guid token, Type type)
        {
            Context = context;
            _token = token;
            _type = type ?? throw new ArgumentNullException(nameof(type));
        }

        public ViewContext Context { get; }

        public static bool operator ==(ViewModelKey? left, ViewModelKey? right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ViewModelKey? left, ViewModelKey? right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ViewModelKey) obj);
        }

        public override int GetHashCode()
        {
            // An ANY context means it fits the search regardless of the token
            if (Context == ViewContext.Any)
                return _type?.GetHashCode() ?? 0;

            // unchecked lets the 397 multiply-xor combine wrap on overflow instead of throwing.
            unchecked
            {
                var hashCode = Context.GetHashCode();
                hashCode = (hashCode * 397) ^ _token.GetHashCode();
                hashCode = (hashCode * 397) ^ (_type?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        public override string ToString()
        {
            return $"{Context}, {_type} -- {_token}";
        }

        private bool Equals(ViewModelKey other)
        {
            // Remember the key is cached in the view models dictionary.  We always use the key
            //  from the cache, so we use that as our key match for an existing view model. 
            if (_type != other._type)
                return false;

            // Any context matches anything
            if (Context == ViewContext.Any || other.Context == ViewContext.Any)
                return true;

            return Context == other.Context && _token.Equals(other._token);
        }
    }
}
