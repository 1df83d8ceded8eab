using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Identifies one trait value by trait name, repetitive id and plot; two keys with equal parts are
/// equal.
/// </summary>
public class TraitDataKey
{
    /// <summary>
    /// Constructs a new instance of <see cref="TraitDataKey"/>.
    /// </summary>
    /// <param name="traitName">The name of the trait.</param>
    /// <param name="plotKey">The plot key to identify the plot.</param>
    /// <remarks>
    /// The <see cref="RepetitiveId.None"/> is used.
    /// </remarks>
    public TraitDataKey(string traitName, PlotKey plotKey)
        : this(traitName, RepetitiveId.None, plotKey)
    {
    }

    /// <summary>
    /// Constructs a new instance of <see cref="TraitDataKey"/>.
    /// </summary>
    /// <param name="traitName">The name of the trait.</param>
    /// <param name="repetitiveId">The repetitive id to identify the trait value.</param>
    /// <param name="plotKey">The plot key to identify the plot.</param>
    public TraitDataKey(string traitName, RepetitiveId repetitiveId, PlotKey plotKey)
    {
        PlotKey = plotKey;
        TraitName = traitName;
        RepetitiveId = repetitiveId;
    }

    /// <summary>
    /// Gets the plot key.
    /// </summary>
    public PlotKey PlotKey { get; }

    /// <summary>
    /// Gets the repetitive id.
    /// </summary>
    public RepetitiveId RepetitiveId { get; }

    /// <summary>
    /// gets the trait name.
    /// </summary>
    public string TraitName { get; }

    /// <summary>
    /// == comparison of 2 PlotKey instances
    /// </summary>
    /// <param name="left">left plotKey</param>
    /// <param name="right">right plotKey</param>
    /// <returns>boolean reflecting equality</returns>
    public static bool operator ==(TraitDataKey left, TraitDataKey right) => object.Equals(left, right);

    /// <summary>
    /// != comparison of 2 PlotKey instances
    /// </summary>
    /// <param name="left">left plotKey</param>
    /// <param name="right">right plotKey</param>
    /// <returns>boolean reflecting non-equality</returns>
    public static bool operator !=(TraitDataKey left, TraitDataKey right) => object.Equals(left, right) is false;

    /// <summary>
    /// Equals method
    /// </summary>
    /// <param name="obj">compare against object</param>
    /// <returns>
    ///   <para>true if equality</para>
    ///   <para>otherwise false</para>
    /// </returns>
    public override bool Equals(object? obj)
    {
        // Keys of a derived type never equal a TraitDataKey, because exact types must match.
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((TraitDataKey)obj);
    }

    /// <summary>
    /// Override to calculate hashcode for instances.  Used primarily in list/dictionary quick check for equality
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            // Hashes the same three parts that Equals compares; overflow wraps instead of
            // throwing.
            var hashCode = PlotKey != null ? PlotKey.GetHashCode() : 0;
            hashCode = (hashCode * 397) ^ RepetitiveId.GetHashCode();
            hashCode = (hashCode * 397) ^ (TraitName != null ? TraitName.GetHashCode() : 0);
            return hashCode;
        }
    }

    /// <summary>
    /// Equals helper method
    /// </summary>
    /// <param name="other">compare against object</param>
    /// <returns>
    ///   <para>true if equality</para>
    ///   <para>otherwise false</para>
    /// </returns>
    protected bool Equals(TraitDataKey other) => object.Equals(PlotKey, other.PlotKey) && RepetitiveId.Equals(other.RepetitiveId) && string.Equals(TraitName, other.TraitName);

    /// <summary>
    /// returns the object in a human readable string (can be considered the same as serialization).
    /// </summary>
    /// <returns>
    ///   <para>A string?</para>
    ///   <para>object in string format</para>
    /// </returns>
    public override string? ToString() => $"{TraitName} [{RepetitiveId}] @ {PlotKey}";
}
