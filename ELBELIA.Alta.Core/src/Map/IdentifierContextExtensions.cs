namespace ELBELIA.Alta.Map;

/// <summary>
///   Extensions to assist <see cref="Identifier"/>.
/// </summary>
public static class IdentifierContextExtensions
{
    /// <summary>
    ///   Returns 1, 2, 3 if selected in <paramref name="identifierContext"/> or -1 if not selected.
    /// </summary>
    /// <param name="identifierContext">An IIdentifierContext interface.</param>
    /// <param name="identifier">The identifier to check.</param>
    public static int GetSelectedId(this IIdentifierContext identifierContext, Identifier identifier)
    {
        // Id1 is checked without any visibility flag; Id2 and Id3 count only while visible. The ==
        // used here is Identifier's value equality.
        if (identifierContext.Id1 == identifier)
        {
            return 1;
        }

        if (identifierContext.Id2Visible && identifierContext.Id2 == identifier)
        {
            return 2;
        }

        if (identifierContext.Id3Visible && identifierContext.Id3 == identifier)
        {
            return 3;
        }

        // If the same identifier fills more than one slot, the lowest slot number wins.
        return -1;
    }
}
