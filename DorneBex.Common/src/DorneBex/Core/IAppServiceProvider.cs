/*
 * Resolves services either by generic class type or by runtime Type.
 */
namespace DorneBex.Core
{
	using System;

	public interface IAppServiceProvider
	{
		T Get<T>()
			where T : class;

		object Get(Type type);
	}
}
