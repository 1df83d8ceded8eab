/*
 * Rejects a string that contains any character the platform forbids in file names; null values,
 * non-string values and the empty string pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;

namespace DorneBex.Mvvm.ViewModel.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class FileNameAttribute : BaseValidationAttribute
{
  private static readonly HashSet<char> InvalidFileNameCharacters = new(Path.GetInvalidFileNameChars());

  protected override ValidationResult IsValid(object value, ValidationContext validationContext)
  {
    if ( value is string stringValue )
    {
      // Any stops at the first forbidden character, so a name that contains a path separator such
      // as '/' fails.
      if ( stringValue.Any(InvalidFileNameCharacters.Contains) )
      {
        return new ValidationResult(null);
      }
    }

    return ValidationResult.Success !;
  }
}
