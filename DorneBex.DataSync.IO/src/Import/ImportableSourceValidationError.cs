namespace DorneBex.DataSync.IO.Import
{
	/// <summary>
	/// Provides types of validation errors for an importable source.
	/// </summary>
	public record ImportableSourceValidationError(string Message);
}
