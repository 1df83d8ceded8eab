/*
 * Checks that a property or field of enum type holds a declared member of that enum, and returns a
 * failure with no message otherwise.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace DorneBex.Mvvm.ViewModel.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
public sealed class EnumDefinedAttribute : BaseValidationAttribute
{
  protected override ValidationResult IsValid(object value, ValidationContext validationContext)
  {
    // Single throws when no public instance member has this name.
    var member = validationContext.ObjectType.GetMember(validationContext.MemberName !, BindingFlags.Instance | BindingFlags.Public)
                                  .Single();

    var memberType = (member as PropertyInfo)?.PropertyType ?? (member as FieldInfo)?.FieldType;

    if ( memberType is null )
    {
      throw new InvalidOperationException
        ("Expected EnumDefinedAttribute to be applied to a property or field.");
    }

    if ( memberType.IsEnum )
    {
      // Enum.IsDefined throws for a null value; an undeclared cast such as (Color)7 returns false
      // and so fails validation.
      return Enum.IsDefined(memberType, value)
        ? ValidationResult.Success !
        : new ValidationResult(null);
    }

    throw new InvalidOperationException
      ("EnumDefinedAttribute must be applied to a property or field of an Enum type.");
  }
}
