using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Alta;

/// <summary>
/// View models are resolved from the container, with the lifetime they are registered with.
/// </summary>
public class AltaViewModelFactory : IViewModelFactory
{
    private readonly IServiceProvider _serviceProvider;

    public AltaViewModelFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    public T CreateViewModel<T>() where T : IViewModel => _serviceProvider.GetRequiredService<T>();

    public IViewModel CreateViewModel(Type viewModelType) => (IViewModel)_serviceProvider.GetRequiredService(viewModelType);
}
