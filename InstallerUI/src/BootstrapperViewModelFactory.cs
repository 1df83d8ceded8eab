using System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;

namespace InstallerUI;

/// <summary>
/// <see cref="IViewModelFactory"/> for the bootstrapper that delegates to an
/// inner factory resolving view models from the host <see cref="IServiceProvider"/>.
/// </summary>
[Injectable(InjectAs.Singleton)]
[Injectable<IViewModelFactory>(InjectAs.ForwardSingleton)]
public class BootstrapperViewModelFactory : IViewModelFactory
{
    private readonly IViewModelFactory _hostViewModelFactory;

    public BootstrapperViewModelFactory(IServiceProvider serviceProvider)
    {
        // Wrapping the inner factory lets this class be registered both as itself and, forwarded,
        // as IViewModelFactory while sharing one instance.
        _hostViewModelFactory = new PrimaryViewModelFactory(serviceProvider);
    }

    /// <inheritdoc />
    public T CreateViewModel<T>() where T : IViewModel
    {
        return _hostViewModelFactory.CreateViewModel<T>();
    }

    /// <inheritdoc />
    public IViewModel CreateViewModel(Type viewModelType)
    {
        return _hostViewModelFactory.CreateViewModel(viewModelType);
    }

    /// <summary>
    /// Factory that resolves view models from a passed-in
    /// <see cref="IServiceProvider"/>.
    /// </summary>
    private sealed class PrimaryViewModelFactory : IViewModelFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public PrimaryViewModelFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        /// <inheritdoc />
        public T CreateViewModel<T>() where T : IViewModel
        {
            // View models must be registered in the container; a missing registration throws
            // instead of returning null.
            return _serviceProvider.GetRequiredService<T>();
        }

        /// <inheritdoc />
        public IViewModel CreateViewModel(Type viewModelType)
        {
            // The cast throws InvalidCastException if the registered service for the type does not
            // implement IViewModel.
            return (IViewModel)_serviceProvider.GetRequiredService(viewModelType);
        }
    }
}
