/*
 * Supplies the view-model locator as a singleton forwarded as IViewModelLocator, passing the
 * injected factory and logger unchanged to the ViewModelLocator base.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp
{
    [Injectable(InjectAs.Singleton)]
    [Injectable<IViewModelLocator>(InjectAs.ForwardSingleton)]
    public class ServiceAppViewModelLocator : ViewModelLocator
    {
        public ServiceAppViewModelLocator(IViewModelFactory viewModelFactory, ILogger<ServiceAppViewModelLocator> logger)
            : base(viewModelFactory, logger)
        {
        }
    }
}
