/*
 * Runs a function inside a monitor lock and returns its result.
 */
namespace DorneBex.Core;

public static class LockHelper
{
    public static T LockExpression<T>(Func<T> action, object lockObject)
    {
        lock (lockObject)
        {
            return action();
        }
    }
}
