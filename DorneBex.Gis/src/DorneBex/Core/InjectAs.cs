/*
 * Registration lifetimes for dependency injection: Transient, Singleton or ForwardSingleton.
 */
using Microsoft.Extensions.DependencyInjection;

namespace DorneBex.Core;

internal enum InjectAs
{
	Transient,
	Singleton,
	ForwardSingleton,
}
