namespace DorneBex.Mvvm;

/// <summary>
/// A screen change message that carries a token.
/// </summary>
public interface ITokenizedScreenChangeMessage
{
	/// <summary>
	/// The token of the message.
	/// </summary>
	string Token { get; }
}

/// <summary>
/// A screen change message that can be assigned a token.
/// </summary>
public interface ITokenizableScreenChangeMessage : ITokenizedScreenChangeMessage
{
	/// <summary>
	/// Assign a token to the message.
	/// </summary>
	/// <param name="token"></param>
	void Tokenize(string token);
}
