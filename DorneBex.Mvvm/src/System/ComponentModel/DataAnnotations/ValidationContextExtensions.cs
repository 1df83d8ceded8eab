namespace System.ComponentModel.DataAnnotations;

/// <summary>
/// Enables additional capabilities for <see cref="T:System.ComponentModel.DataAnnotations.ValidationContext"/>.
/// </summary>
public static class ValidationContextExtensions
{
	/// <summary>
	/// Creates a new <see cref="T:System.ComponentModel.DataAnnotations.ValidationResult"/> instance using the
	/// specified <paramref name="errorMessage">error message</paramref> and including only the
	/// <paramref name="validationContext">validation context</paramref> <see cref="P:System.ComponentModel.DataAnnotations.ValidationContext.MemberName"/> as a member name.
	/// </summary>
	/// <param name="validationContext">The <see cref="ValidationContext"/> being extended.</param>
	/// <param name="errorMessage">
	/// The same as <see cref="ValidationResult.ErrorMessage"/>.
	/// </param>
	/// <returns>
	/// A new instance of a <see cref="T:System.ComponentModel.DataAnnotations.ValidationResult"/>.
	/// </returns>
	public static ValidationResult CreateValidationResult(this ValidationContext validationContext, string errorMessage)
	{
		// A null member name produces null member names rather than an array holding null. For
		// example, MemberName "Age" gives ["Age"], and no member name gives null.
		string[]? memberNames = validationContext.MemberName is null ? null : [validationContext.MemberName];
		return new ValidationResult(errorMessage, memberNames);
	}
}
