using DorneBex.Core;
using DorneBex.Mvvm;

namespace ELBELIA.Alta
{
    /// <summary>
    /// An interface for an application service provider which can be used to dynamically resolve dependencies when injection would result in a circular reference.
    /// </summary>
    [Injectable<IApplicationServiceProvider>(InjectAs.ForwardSingleton)]
    public interface IAsyncApplicationServiceProvider : IApplicationServiceProvider
    {
        /// <summary>
        /// The dispatcher.
        /// </summary>
        new IAsyncDispatcher Dispatcher { get; }
    }
}
