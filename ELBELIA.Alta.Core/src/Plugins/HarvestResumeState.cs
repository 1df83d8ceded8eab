namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents the state of a harvest resume operation.
/// </summary>
/// <param name="CanResume">
/// <c>true</c> if harvest resume can proceed; otherwise <c>false</c>.
/// </param>
/// <param name="Error">
/// An error message that indicates the reason why the resume data could not be processed.
/// </param>
public record HarvestResumeState(bool CanResume, string Error);
