/*
 * Reports in one read-only flag whether all traits are repetitive.
 */
namespace ELBELIA.Alta.Map;

public interface ITraitRepetitionAware
{
    bool AreAllTraitsRepetitive { get; }
}
