using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using DorneBex.Core.Properties;

namespace DorneBex.Mvvm.ViewModel.Validation;

public abstract class BaseComparisonAttribute : BaseValidationAttribute
{
    /// <summary>
    /// Caches the member found on the first validated instance's type; later calls reuse it even
    /// for another type.
    /// </summary>
    private MemberInfo _comparandMemberCache;

    protected BaseComparisonAttribute(object comparand)
    {
        Comparand = comparand;
    }

    public object Comparand { get; }

    /// <summary>
    /// Determines whether the specified value of the object is valid.
    /// </summary>
    /// <param name="value">
    /// The value of the object to validate.
    /// </param>
    /// <param name="validationContext">
    /// The context information about the validation operation.
    /// </param>
    /// <returns>
    /// An instance of the <see cref="ValidationResult"/> class.
    /// </returns>
    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        // A null value fails validation.
        if (value == null)
        {
            // Null fails with no message, whatever the comparison.
            return new ValidationResult(errorMessage: null);
        }

        // Must be comparable.
        if (value is not IComparable comparable)
        {
            throw new InvalidOperationException($"value is not a valid comparison operand");
        }

        // Get the instance that contains the property with this attribute.
        var instance = validationContext.ObjectInstance;
        // Receives the validated object before the comparand is looked up.
        SetInstance(instance);

        IComparable comparandValue = null;
        // A non-blank string names a field or property on the instance; any other comparand is
        // used as a constant.
        if (Comparand is string operandString
            && !string.IsNullOrWhiteSpace(operandString))
        {
            // Get cache for the member we are comparing to.
            var comparandMemberCache = _comparandMemberCache ??= instance.GetType().GetMember(operandString).Single();

            // Try field or property.
            object operand = comparandMemberCache switch
            {
                FieldInfo fieldInfo => fieldInfo.GetValue(instance),
                PropertyInfo propertyInfo => propertyInfo.GetValue(instance),
                _ => throw new InvalidOperationException($"No field or property with name \"{operandString}\" found")
            };

            if (operand is IComparable operandTypeComparable)
            {
                comparandValue = operandTypeComparable;
            }
        }
        else if (Comparand is IComparable comparandComparable)
        {
            comparandValue = comparandComparable;
        }

        // A missing comparand fails validation.
        if (comparandValue == null)
        {
            // A null or non-comparable comparand fails without throwing.
            return new ValidationResult(errorMessage: null);
        }

        // Convert to same type if needed
        if (comparable.GetType() != comparandValue.GetType())
        {
            try
            {
                // Converts the comparand to the value's type, e.g. int 5 becomes double 5.0 for a
                // double value.
                comparandValue = (IComparable)Convert.ChangeType(comparandValue, comparable.GetType());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Cannot compare {comparable.GetType().Name} (value: {comparable}) with {comparandValue.GetType().Name} (value: {comparandValue}). Types must be compatible.", ex);
            }
        }

        // Do comparison.
        var order = comparable.CompareTo(comparandValue);
        // Compare receives the sign of CompareTo: negative when value is below the comparand, 0
        // when equal, positive when above.
        var valid = Compare(order);

        // Return invalid if comparison fails.
        if (!valid)
        {
            return new ValidationResult(errorMessage: null);
        }

        return ValidationResult.Success;
    }

    /// <summary>
    /// Performs a comparison based on inheriting classes.
    /// </summary>
    /// <param name="order">
    /// The result of comparing (CompareTo) the two classes.
    /// </param>
    protected abstract bool Compare(int order);
}
