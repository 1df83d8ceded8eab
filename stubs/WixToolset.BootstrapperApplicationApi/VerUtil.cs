// Stand-in for WixToolset.BootstrapperApplicationApi's VerUtil: parses and compares bundle version text.
namespace WixToolset.BootstrapperApplicationApi;

public sealed class VerUtilVersion
{
    public uint Major { get; init; }
    public uint Minor { get; init; }
    public uint Patch { get; init; }
    public uint Revision { get; init; }
}

public static class VerUtil
{
    /// <summary>
    /// Reads up to four dot-separated numbers after an optional leading 'v', e.g. "v4.6.2".
    /// Strict: any other text gives null; otherwise parsing stops at the first part that does not
    /// start with a digit, and text after a part's digits ("3-beta") is ignored.
    /// </summary>
    public static VerUtilVersion? ParseVersion(string version, bool strict)
    {
        if (string.IsNullOrEmpty(version))
        {
            return null;
        }

        var parts = new uint[4];
        var text = version.TrimStart('v', 'V').Split('.');
        for (var i = 0; i < text.Length; i++)
        {
            var digits = new string(text[i].TakeWhile(char.IsAsciiDigit).ToArray());
            var whole = digits.Length > 0 && digits.Length == text[i].Length;
            if (strict && (!whole || i >= parts.Length))
            {
                return null;
            }

            if (i >= parts.Length || digits.Length == 0 || !uint.TryParse(digits, out parts[i]))
            {
                if (i == 0)
                {
                    return null;
                }

                break;
            }

            if (!whole)
            {
                break;
            }
        }

        return new VerUtilVersion { Major = parts[0], Minor = parts[1], Patch = parts[2], Revision = parts[3] };
    }

    /// <summary>Negative, zero or positive as <paramref name="version1"/> is older, equal or newer; unparsable text counts as 0.0.0.0.</summary>
    public static int CompareStringVersions(string version1, string version2, bool strict)
    {
        var zero = new VerUtilVersion();
        var a = ParseVersion(version1, strict) ?? zero;
        var b = ParseVersion(version2, strict) ?? zero;
        var result = a.Major.CompareTo(b.Major);
        if (result == 0) result = a.Minor.CompareTo(b.Minor);
        if (result == 0) result = a.Patch.CompareTo(b.Patch);
        if (result == 0) result = a.Revision.CompareTo(b.Revision);
        return result;
    }
}
