namespace DorneBex.Mvvm;

/// <summary>
/// Provides a default ScreenChangeMessage.
/// </summary>
public interface IScreenChangeMessageDefaultProvider
{
	/// <summary>
	/// Create a new screen message.
	/// </summary>
	/// <returns></returns>
	IScreenChangeMessage CreateScreenMessage();
}
