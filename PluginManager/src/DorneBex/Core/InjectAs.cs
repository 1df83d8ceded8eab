/*
 * Defines three registration choices named Transient, Singleton and ForwardSingleton.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace DorneBex.Core
{
    internal enum InjectAs
    {
        Transient,

        Singleton,

        ForwardSingleton,
    }
}
