/*
 * Static helpers that read a member name from a lambda's body, plus a shared logger factory and
 * logger that SetLoggerFactory stores.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace ELBELIA.PluginManager;

public static class PluginManagerCore
{
	public const int FailedToLoadMpb = 3;
	public const int InvalidManifest = 1;
	public const int ManifestFileDoesNotExist = 2;
	private static ILogger? _logger;
	private static ILoggerFactory? _loggerFactory;

	public static string? GetPropertyName<T>(Expression<Func<T>> exp)
	{
		return ((MemberExpression?)exp?.Body)?.Member.Name;
	}
	public static string? GetPropertyName<TObject, TResult>(Expression<Func<TObject, TResult>> exp)
	{
		return ((MemberExpression?)exp?.Body)?.Member.Name;
	}
	public static string? GetPropertyName<TObject>(Expression<Func<TObject, object>> exp)
	{
		// A lambda returning object wraps a value-type member in a Convert node, so x => x.Count
		// becomes Convert(x.Count); unwrapping that node exposes the member access.
		var body = exp?.Body is UnaryExpression { NodeType: ExpressionType.Convert } u ? u.Operand : exp?.Body;
		return ((MemberExpression?)body)?.Member.Name;
	}

	public static void SetLoggerFactory(ILoggerFactory loggerFactory, bool setNewLogger = false)
	{
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		// Keeps an existing logger unless setNewLogger is true, so a later call replaces only the
		// factory.
		if (_logger is null || setNewLogger)
		{
			_logger = _loggerFactory.CreateLogger("PluginManagerCore");
		}
	}
}
