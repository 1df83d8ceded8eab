using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DorneBex.Mvvm.ViewModel.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class RequiredAttribute : System.ComponentModel.DataAnnotations.RequiredAttribute, IValidationWithErrorArguments
{
  /// <summary>
  /// Model instance saved by IsValid for the error method; cleared once that method has run.
  /// </summary>
  protected object? _instance;

  /// <summary>
  /// Resolved error arguments, cached after the first read.
  /// </summary>
  protected object? [] _errorArgumentsInternal;

  /// <summary>
  /// Error-method delegate for a static error method, built on first use and reused after that.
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
  /// Resolves ErrorArguments once and caches the result; later changes are ignored. A string
  /// argument names a public static property on ErrorArgumentsResourceType, with the string kept
  /// when that property is missing or returns null.
  /// </summary>
  protected object?[]? ErrorArgumentsInternal
  {
    get
    {
      switch ( _errorArgumentsInternal )
      {
        // A cached value, or no configuration at all (which gives null), is returned unchanged.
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
                => ErrorArgumentsResourceType.GetProperty(propertyName)?.GetValue(null) ?? argument,
              _ => argument
            }
          ).ToArray();

          break;
        }
        // Only reached when a resource type is given without arguments.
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
  /// Requires exactly `string M(string)`. A mismatch throws when the first message is formatted.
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
      // Single throws for zero or several parameters; the exception is rethrown with the signature
      // hint.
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
  /// Stores the instance before base validation, because a failure there calls FormatErrorMessage.
  /// </summary>
  protected override ValidationResult IsValid(object value, ValidationContext validationContext)
  {
    SetInstance(validationContext.ObjectInstance);

    return base.IsValid(value, validationContext);
  }

  /// <summary>
  /// Order of preference: the model's error method, then ErrorMessageString with the resolved
  /// arguments, then the base required message. Placeholders index into ErrorArguments only.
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

        // An instance method is bound to the current model and is not cached.
        errorMethod = errorMethodInfo !.IsStatic
          ? (GetErrorMessage) errorMethodInfo.CreateDelegate(typeof(GetErrorMessage))
          : (GetErrorMessage) errorMethodInfo.CreateDelegate(typeof(GetErrorMessage), _instance);

        if ( errorMethodInfo.IsStatic )
        {
          _errorMethod = errorMethod;
        }
      }

      var errorMessage = errorMethod(name);

      // Cleared so only a fresh IsValid call re-enables the method path.
      ClearInstance();

      // A null result falls through to argument or default formatting.
      if ( errorMessage is not null )
      {
        return errorMessage;
      }
    }

    if ( ErrorArgumentsInternal is not { Length: > 0 } )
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
