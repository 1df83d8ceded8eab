/*
 * Generates short random ids prefixed with two time-derived letters, and checks a string for the
 * character mix such ids have.
 */
namespace DorneBex.DataSync.Model.Helpers;

public static class UintaId
{
    internal static string ToUintaId(this Guid guid, int length = 12)
    {
        // Convert the GUID byte array to Base64 string
        string base64Guid = Convert.ToBase64String(guid.ToByteArray());

        // Remove '/' and '+' characters
        base64Guid = base64Guid.Replace("/", string.Empty).Replace("+", string.Empty);
        var now = DateTime.UtcNow;
        // The two-letter prefix makes the result exactly length long, 2 + 10 = 12 by default.
        // length must be at least 2 and fit the trimmed Base64 text, or Substring throws.
        var prefix = GetTimePrefix(now);

        // Truncate to the desired length and add the time prefix
        return prefix + base64Guid.Substring(0, length - 2);
    }

    internal static string GetTimePrefix(DateTime now)
    {
        // The lowercase letter cycles through 26 values by year and month, and the uppercase one
        // by day and hour.
        char monthChar = (char)((now.Year * 12 + now.Month) % 26 + 'a');
        char dayChar = (char)((now.Day * 31 + now.Hour) % 26 + 'A');
        return new string(new char[] { monthChar, dayChar });
    }

    internal static string New(int length)
    {
        return ToUintaId(Guid.NewGuid(), length);
    }

    public static string New()
    {
        return ToUintaId(Guid.NewGuid());
    }

    public static bool IsUuid(this string uuidCandidate)
    {
        if (string.IsNullOrWhiteSpace(uuidCandidate))
            return false;

        var hasUpper = false;
        var hasLower = false;
        var hasDigit = false;
        foreach (var c in uuidCandidate)
        {
            if (c is >= 'A' and <= 'Z')
                hasUpper = true;
            else if (c is >= 'a' and <= 'z')
                hasLower = true;
            else if (c is >= '0' and <= '9')
                hasDigit = true;
            else if (c != '_' && c != '-')
                return false;
        }
        var constraints = 0;
        if (hasUpper) constraints++;
        if (hasLower) constraints++;
        if (hasDigit) constraints++;

        // Needs only letters, digits, '_' or '-', and at least two of uppercase, lowercase and
        // digits: "a-1" passes and "abc" fails.
        return constraints >= 2 ? true : false;
    }
}
