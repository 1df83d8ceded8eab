namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents the platform edition on which Mirus may run.
/// </summary>
public class MirusPlatform : DorneBex.Licensing.Platform
{
	/// <summary>
	/// The two editions are separate instances built with the same parameterless constructor.
	/// </summary>
	public static readonly MirusPlatform MirusNoteTaking = new();

	public static readonly MirusPlatform MirusStandard = new();

	/// <summary>
	/// Initializes a new instance of the <see cref="MirusPlatform"/> class.
	/// </summary>
	public MirusPlatform() : base(typeof(MirusPlatform))
	{ }

	/// <summary>
	/// Initializes a new instance of the <see cref="MirusPlatform"/> class.
	/// </summary>
	/// <param name="name">The name of the platform.</param>
	public MirusPlatform(string name) : base(name)
	{ }
}
