using System;

using DorneBex.Mvvm;

namespace ELBELIA.Alta
{
    /// <summary>
    /// An interface for an application service provider which can be used to dynamically resolve dependencies when injection would result in a circular reference.
    /// </summary>
    public interface IApplicationServiceProvider : IServiceProvider
    {
        /// <summary>
        /// The dispatcher.
        /// </summary>
        IDispatcher Dispatcher { get; }
    }
}
