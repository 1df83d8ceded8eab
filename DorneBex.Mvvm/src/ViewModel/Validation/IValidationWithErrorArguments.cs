namespace DorneBex.Mvvm.ViewModel.Validation;

/// <summary>
/// This describes a validation error whose message may come from a resource, with extra arguments
/// and an optional helper type or method used for formatting.
/// </summary>
public interface IValidationWithErrorArguments
{
	/// <summary>
	/// The error message.
	/// </summary>
	string ErrorMessage { get; }

	/// <summary>
	/// If not null, the name of the resource.
	/// </summary>
	string ErrorMessageResourceName { get; }

	/// <summary>
	/// If not null, the string type of the resource.
	/// </summary>
	Type ErrorMessageResourceType { get; }

	/// <summary>
	/// If not null, additional arguments used to format the error message.
	/// </summary>
	object[] ErrorArguments { get; set; }

	/// <summary>
	/// If not null, the type of the format helper class.
	/// </summary>
	Type ErrorArgumentsResourceType { get; set; }

	/// <summary>
	/// If not null, the error method string.
	/// </summary>
	string ErrorMethodName { get; set; }

	/// <summary>
	/// Format an error message with arguments.
	/// </summary>
	/// <param name="name"></param>
	/// <returns></returns>
	string FormatErrorMessage(string name);
}
