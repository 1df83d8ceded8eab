using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace System;

/// <summary>
/// Represents the result of a null check, potentially with a custom exception message.
/// </summary>
/// <typeparam name="T">The type of the value being null-checked</typeparam>
public readonly struct NullCheckResult<T>
{
    /// <summary>
    /// Default for a nullable struct that held no value. It is never returned, because WithMessage
    /// throws first whenever _isNull is set.
    /// </summary>
    private readonly T _value;
    private readonly string _paramName;
    private readonly bool _isNull;

    /// <summary>
    /// Only the CheckNull overloads build this struct, so the null flag always matches the value
    /// that was checked.
    /// </summary>
    internal NullCheckResult(T value, string paramName, bool isNull)
    {
        _value = value;
        _paramName = paramName;
        _isNull = isNull;
    }

    /// <summary>
    /// Throws an ArgumentNullException with a custom message if the value is null.
    /// </summary>
    /// <param name="message">The custom exception message to use</param>
    /// <returns>The checked value if it is not null</returns>
    [return: NotNull]
    public T WithMessage(string message)
    {
        // The exception names the parameter captured by CheckNull and carries the caller's message
        // instead of the default one.
        if (_isNull)
            throw new ArgumentNullException(_paramName, message);
        return _value;
    }
}

/// <summary>
/// Provides extensions for performing null checks with an API similar to .NET APIs.
/// </summary>
public static class NullCheckExtensions
{
    /// <summary>
    /// Throws an ArgumentNullException if the value is null.
    /// </summary>
    /// <typeparam name="T">The type of the value</typeparam>
    /// <param name="value">The value to check</param>
    /// <param name="paramName">The name of the parameter being checked (captured automatically)</param>
    /// <returns>The non-null value</returns>
    /// <exception cref="ArgumentNullException">Thrown when value is null</exception>
    [return: NotNull]
    public static T ThrowIfNull<T>(
        this T value,
        [CallerArgumentExpression(nameof(value))] string? paramName = null)
        where T : class
    {
        // paramName holds the caller's argument text. For example, request.Name.ThrowIfNull()
        // reports "request.Name", not "value".
        if (value is null)
            throw new ArgumentNullException(paramName);
        return value;
    }

    /// <summary>
    /// Throws an ArgumentNullException if the value is null.
    /// </summary>
    /// <typeparam name="T">The value type</typeparam>
    /// <param name="value">The value to check</param>
    /// <param name="paramName">The name of the parameter being checked (captured automatically)</param>
    /// <returns>The non-null value</returns>
    /// <exception cref="ArgumentNullException">Thrown when value is null</exception>
    public static T ThrowIfNull<T>(
        this T? value,
        [CallerArgumentExpression(nameof(value))] string? paramName = null)
        where T : struct
    {
        // A separate overload is needed because the class constraint cannot accept Nullable<T>.
        // This one unwraps the value, so callers get T, not T?.
        if (value is null)
            throw new ArgumentNullException(paramName);
        return value.Value;
    }

    /// <summary>
    /// Checks if the value is null and returns a result that allows customizing the exception message.
    /// </summary>
    /// <typeparam name="T">The type of the value</typeparam>
    /// <param name="value">The value to check</param>
    /// <param name="paramName">The name of the parameter being checked (captured automatically)</param>
    /// <returns>A NullCheckResult that can be used to specify a custom error message</returns>
    /// <example>
    /// string value = GetValue();
    /// var result = value.CheckNull().WithMessage("Value cannot be null for authentication");
    ///
    /// // Or inline:
    /// _ = value.CheckNull().WithMessage("Value cannot be null for authentication");
    /// </example>
    public static NullCheckResult<T> CheckNull<T>(
        this T value,
        [CallerArgumentExpression(nameof(value))] string? paramName = null)
        where T : class
    {
        // The check runs now, but the throw waits until WithMessage. The result has to be
        // consumed, or a null passes silently.
        return new NullCheckResult<T>(value, paramName, value == null);
    }

    /// <summary>
    /// Checks if the nullable value is null and returns a result that allows customizing the exception message.
    /// </summary>
    /// <typeparam name="T">The value type</typeparam>
    /// <param name="value">The value to check</param>
    /// <param name="paramName">The name of the parameter being checked (captured automatically)</param>
    /// <returns>A NullCheckResult that can be used to specify a custom error message</returns>
    /// <example>
    /// int? number = GetNumber();
    /// var result = number.CheckNull().WithMessage("Number must be specified");
    /// </example>
    public static NullCheckResult<T> CheckNull<T>(
        this T? value,
        [CallerArgumentExpression(nameof(value))] string? paramName = null)
        where T : struct
    {
        // value ?? default! stores a zero placeholder when null. The _isNull flag, not the stored
        // value, decides whether WithMessage throws.
        return new NullCheckResult<T>(value ?? default!, paramName, value == null);
    }

    /// <summary>
    /// Throws an ArgumentNullException if the string is null or empty.
    /// </summary>
    /// <param name="value">The string to check</param>
    /// <param name="paramName">The name of the parameter being checked (captured automatically)</param>
    /// <returns>The non-null, non-empty string</returns>
    /// <exception cref="ArgumentNullException">Thrown when value is null or empty</exception>
    [return: NotNull]
    public static string ThrowIfNullOrEmpty(
        this string? value,
        [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        // An empty string also throws ArgumentNullException rather than ArgumentException, so
        // callers catching by type see one exception type for both cases.
        if (string.IsNullOrEmpty(value))
            throw new ArgumentNullException(paramName, "Value cannot be null or empty");
        return value;
    }

    /// <summary>
    /// Throws an ArgumentNullException if the string is null, empty, or consists only of white-space characters.
    /// </summary>
    /// <param name="value">The string to check</param>
    /// <param name="paramName">The name of the parameter being checked (captured automatically)</param>
    /// <returns>The non-null, non-whitespace string</returns>
    /// <exception cref="ArgumentNullException">Thrown when value is null, empty, or whitespace</exception>
    [return: NotNull]
    public static string ThrowIfNullOrWhiteSpace(
        this string? value,
        [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        // Strings made only of white-space are rejected along with null and empty ones.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentNullException(paramName, "Value cannot be null, empty, or whitespace");
        return value;
    }
}
