/*
 * Names a view context by a string; equality and hashing use only that name, so separately created
 * instances with the same name compare equal.
 */
namespace DorneBex.Mvvm;

public class ViewContext(string name)
{
	public static readonly ViewContext Any = new("Any");
	public static readonly ViewContext Application = new("Application");

	/// <summary>
	/// The name differs from the field name, so ToString yields CleanMain.
	/// </summary>
	public static readonly ViewContext CleanOnMain = new("CleanMain");

	public static readonly ViewContext None = new("None");
	private readonly string _name = name;

	public static bool operator ==(ViewContext? left, ViewContext? right) => Equals(left, right);

	public static bool operator !=(ViewContext? left, ViewContext? right) => !Equals(left, right);

	public override bool Equals(object? obj)
	{
		if (obj is null) return false;
		if (ReferenceEquals(this, obj)) return true;
		if (obj.GetType() != GetType()) return false;
		return Equals((ViewContext)obj);
	}
	public override int GetHashCode() => _name?.GetHashCode() ?? 0;

	public override string ToString() => $"{_name}";

	protected bool Equals(ViewContext other) => string.Equals(_name, other._name);
}
