#nullable enable

using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DorneBex.Mvvm.ViewModel.Validation;

// ReSharper disable once InconsistentNaming
public abstract class BaseValidationAttribute : ValidationAttribute, IValidationWithErrorArguments
{
  /// <summary>
  /// Model instance used to find and bind the error method; FormatErrorMessage sets it back to null
  /// after each use.
  /// </summary>
  protected object? _instance;

  /// <summary>
  /// Resolved error arguments, built on first read of ErrorArgumentsInternal and reused from then
  /// on.
  /// </summary>
  protected object? [] _errorArgumentsInternal;

  /// <summary>
  /// Delegate built on the first call that uses ErrorMethodName, then reused for later messages
  /// when the error method is static.
  /// </summary>
  protected GetErrorMessage _errorMethod;

  /// <summary>
  /// An optional set of arguments to replace placeholders in the error message.
  /// If any of the <see cref="ErrorArguments"/> are a string, the string will be
  /// interpreted as the key for a property in the <see cref="ErrorArgumentsResourceType"/>
  /// </summary>
  public object?[]? ErrorArguments { get; set; }

  // ReSharper disable once InconsistentNaming
  public Type? ErrorArgumentsResourceType { get; set; }

  /// <summary>
  /// The name of the error method expected to reside in the model.
  /// It should have a signature equivalent to &lt;string MethodName(string name)&gt;, where name is the name
  /// of the property being validated.
  /// </summary>
  public string? ErrorMethodName { get; set; }

  /// <summary>
  /// Resolves ErrorArguments once and caches the result, so changing ErrorArguments or the resource
  /// type after the first read has no effect. A string argument is read as the name of a public
  /// static property on ErrorArgumentsResourceType. If that property is missing or returns null,
  /// the string itself is kept.
  /// </summary>
  protected object?[]? ErrorArgumentsInternal
  {
    get
    {
      switch ( _errorArgumentsInternal )
      {
        // A value resolved earlier, or nothing configured at all (which gives null), is returned
        // as it is.
        case not null:
        case null
        when ErrorArguments is null && ErrorArgumentsResourceType is null:
        {
          return _errorArgumentsInternal;
        }
        case null when ErrorArguments is not null && ErrorArgumentsResourceType is null:
        {
          _errorArgumentsInternal = ErrorArguments;

          break;
        }
        case null when ErrorArguments is not null && ErrorArgumentsResourceType is not null:
        {
          _errorArgumentsInternal = ErrorArguments.Select
          (
            argument => argument switch
            {
              string propertyName
                => ErrorArgumentsResourceType.GetProperty(propertyName)?.GetValue(null)
                   ?? argument,
              _ => argument
            }
          ).ToArray();

          break;
        }
        // Only reached when a resource type is set without any arguments.
        default:
        {
          throw new InvalidOperationException
            ("ErrorArgumentsResourceType should not be provided if ErrorArguments is not provided");
        }
      }

      return _errorArgumentsInternal;
    }
  }

  protected void SetInstance(object? instance) => _instance = instance;

  protected void ClearInstance() => _instance = null;

  /// <summary>
  /// Requires exactly `string M(string)`. Any other shape throws when the message is first
  /// formatted, not when the attribute is built.
  /// </summary>
  private void CheckErrorMethod(MethodInfo? errorMethodInfo)
  {
    if ( errorMethodInfo is null )
    {
      throw new InvalidOperationException
      (
        $"An {nameof(ErrorMethodName)} (\"{ErrorMethodName}\") was provided but a matching method was not found"
      );
    }

    if ( errorMethodInfo.ReturnType != typeof(string) )
    {
      throw new InvalidOperationException
        ("Expected a method returning a string with one string parameter");
    }

    ParameterInfo parameterInfo;

    try
    {
      // Single throws InvalidOperationException for zero or several parameters; it is wrapped
      // below with a clearer message.
      parameterInfo = errorMethodInfo.GetParameters().Single();
    }
    catch ( InvalidOperationException exception )
    {
      throw new InvalidOperationException
        ("Expected a method returning a string with one string parameter", exception);
    }

    if ( parameterInfo.ParameterType != typeof(string) )
    {
      throw new InvalidOperationException
        ("Expected a method returning a string with one string parameter");
    }
  }

  /// <summary>
  /// Precedence: first the model's error method, then ErrorMessageString formatted with the
  /// resolved arguments, then the base formatting with the member name. Placeholders index into
  /// ErrorArguments only, not the member name. For example, "Max is {0}" with arguments { 5 } gives
  /// "Max is 5".
  /// </summary>
  public override string FormatErrorMessage(string name)
  {
    if ( !string.IsNullOrWhiteSpace(ErrorMethodName) && _instance is not null )
    {
      var errorMethod = _errorMethod;

      if ( errorMethod is null )
      {
        var errorMethodInfo = _instance.GetType().GetMethod
        (
          ErrorMethodName,
          BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic
        );

        CheckErrorMethod(errorMethodInfo);

        // An instance method is bound to the current instance and is not cached.
        errorMethod = errorMethodInfo !.IsStatic
          ? (GetErrorMessage) errorMethodInfo.CreateDelegate(typeof(GetErrorMessage))
          : (GetErrorMessage) errorMethodInfo.CreateDelegate(typeof(GetErrorMessage), _instance);

        if ( errorMethodInfo.IsStatic )
        {
          _errorMethod = errorMethod;
        }
      }

      var errorMessage = errorMethod(name);

      // Cleared so that a later call without a fresh instance skips the method path.
      ClearInstance();

      // A null result from the model's method falls back to argument or default formatting.
      if ( errorMessage is not null )
      {
        return errorMessage;
      }
    }

    if ( ErrorArgumentsInternal is not {Length: > 0} )
    {
      return base.FormatErrorMessage(name);
    }

    return string.Format(CultureInfo.CurrentCulture, ErrorMessageString, ErrorArgumentsInternal);
  }

  string IValidationWithErrorArguments.ErrorMessage => ErrorMessage;

  string IValidationWithErrorArguments.ErrorMessageResourceName => ErrorMessageResourceName;

  Type IValidationWithErrorArguments.ErrorMessageResourceType => ErrorMessageResourceType;

  protected delegate string? GetErrorMessage(string name);
}
