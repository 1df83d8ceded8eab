/*
 * Signals that a master template can't be deleted while consumer projects reference it, carrying
 * their count and names.
 */
namespace DorneBex.DataSync;

public class MasterTemplateInUseException : InvalidOperationException
{
    /// <summary>
    /// Takes the count from the list; the other constructor accepts a count independent of the
    /// names.
    /// </summary>
    public MasterTemplateInUseException(IReadOnlyList<string> consumerProjectNames) : this(consumerProjectNames.Count, consumerProjectNames)
    {
    }

    public MasterTemplateInUseException(int consumerCount, IReadOnlyList<string> consumerProjectNames) : base($"Can't delete a master template referenced by {consumerCount} consumer project(s)")
    {
        ConsumerCount = consumerCount;
        ConsumerProjectNames = consumerProjectNames;
    }

    public IReadOnlyList<string> ConsumerProjectNames { get; }

    public int ConsumerCount { get; }
}
