/*
 * Checks the typed number operations behind NumericField through the untyped
 * INumericFieldOperations interface, where every value is passed as a boxed object. Each test
 * covers one kind of operations: integer parsing and stepping, unsigned character and range
 * checks, floating formatting and rounding, and the nullable wrapper's handling of null.
 */
using System.Globalization;
using DorneBex.Wpf.Controls;

namespace DorneBex.Wpf.Tests;

/// <summary>
/// The typed parsing, stepping and formatting behind NumericField, as it reaches them through
/// INumericFieldOperations.
/// </summary>
public class NumericFieldOperationsTests
{
    /// <summary>
    /// With the invariant culture "." is the decimal separator, whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    [Fact]
    public void Integer_field_parses_whole_numbers_only_and_steps_by_a_byte_step()
    {
        INumericFieldOperations operations = new IntOperations();

        Assert.True(operations.TryParse("-42", Invariant, out var parsed));
        Assert.Equal(-42, parsed);
        // A whole-number field refuses decimal text.
        Assert.False(operations.TryParse("4.2", Invariant, out _));

        // Next and DefaultStep are boxed bytes; the sum must still be an int the field can compare.
        var stepped = operations.Add(parsed, operations.DefaultStep);
        // IsType checks the exact runtime type, so a byte or long result fails. Here -42 + 1 gives
        // -41.
        Assert.Equal(-41, Assert.IsType<int>(stepped));
        // -42 minus a step of 1 gives -43.
        Assert.Equal(-43, operations.Subtract(parsed, operations.Next));
    }

    [Fact]
    public void Unsigned_field_refuses_the_negative_sign_and_out_of_range_text()
    {
        INumericFieldOperations operations = new UIntOperations();

        // The check is per character, so the first character of the current culture's negative
        // sign is tested.
        Assert.False(operations.IsAllowedCharacter(CultureInfo.CurrentCulture.NumberFormat.NegativeSign[0]));
        Assert.True(operations.IsAllowedCharacter('7'));
        Assert.False(operations.TryParse("-1", Invariant, out _));
        // 9 is above the maximum of 5, so it is clamped to 5.
        Assert.Equal(5u, operations.Clamp(9u, 1u, 5u));
    }

    [Fact]
    public void Floating_field_formats_to_the_requested_or_needed_decimals_and_rounds_within_range()
    {
        INumericFieldOperations operations = new DoubleOperations();

        // Two requested decimals give a trailing zero.
        Assert.Equal("1.50", operations.FormatToInput(1.5, Invariant, 2));
        // Without a precision, only the decimals the value needs are shown: two for 1.25 and none
        // for 2.0.
        Assert.Equal("1.25", operations.FormatToInput(1.25, Invariant, null));
        Assert.Equal("2", operations.FormatToInput(2.0, Invariant, null));
        // A precision beyond what Math.Round accepts is limited instead of thrown on.
        Assert.Equal(1.23456, operations.RoundToPrecision(1.23456, 40));
    }

    [Fact]
    public void Nullable_field_shows_empty_for_null_and_converts_to_the_nullable_form()
    {
        INumericFieldOperations operations = new NullableOperationsWrapper<IntOperations>();

        Assert.True(operations.IsNullable);
        // A null value shows as an empty input.
        Assert.Equal(string.Empty, operations.ConvertValueToInput(null!));
        // A long 12 comes back as the int 12 that the wrapped operations use.
        Assert.Equal(12, operations.Convert(12L));
        Assert.True(operations.IsTypeAssignable(null!));
    }

    [Fact]
    public void Nullable_field_keeps_an_empty_value_null_when_converting()
    {
        INumericFieldOperations operations = new NullableOperationsWrapper<UIntOperations>();

        // Null stays null through both conversions, while an int 7 becomes the unsigned 7.
        Assert.Null(operations.Convert(null!));
        Assert.Null(operations.ConvertNullable(null!));
        Assert.Equal(7u, operations.ConvertNullable(7));
    }
}
