/*
 * Names three ways a type may be injected.
 */
using DorneBex.Core.Extensions;

namespace DorneBex.Core;

internal enum InjectAs
{
	Transient,
	Singleton,
	ForwardSingleton
}
