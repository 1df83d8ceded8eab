/*
 * Returns the name of the member a lambda reads, such as "Name" for () => person.Name; a null
 * expression yields null.
 */
namespace System.Linq.Expressions;

public static class ExpressionExtensions
{
    [Obsolete]
    public static string GetPropertyName<T>(this Expression<Func<T>> exp)
    {
        if (exp == null) return null;
        // A body that is not a member access fails this cast with InvalidCastException.
        var body = (MemberExpression)exp.Body;
        return body.Member.Name;
    }

    [Obsolete]
    public static string GetPropertyName<TObject, TResult>(Expression<Func<TObject, TResult>> exp)
    {
        if (exp == null) return null;
        var body = (MemberExpression)exp.Body;
        return body.Member.Name;
    }

    [Obsolete]
    public static string GetPropertyName<TObject>(Expression<Func<TObject, object>> exp)
    {
        if (exp == null) return null;
        // A lambda returning object wraps a value-type member in a Convert node, so the member
        // access is its operand.
        if (exp.Body is UnaryExpression unaryExpression)
        {
            var body = (MemberExpression)unaryExpression.Operand;
            return body.Member.Name;
        }
        var bodyRaw = (MemberExpression)exp.Body;
        return bodyRaw.Member.Name;
    }
}
