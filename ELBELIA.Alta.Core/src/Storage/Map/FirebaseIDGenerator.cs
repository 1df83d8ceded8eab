using System.Security.Cryptography;

namespace ELBELIA.Alta.Storage.Map;

/// <summary>
/// Makes 20-character ids in the push-id form: 8 characters of the creation time in milliseconds,
/// then 12 random characters, all from an alphabet in ASCII order, so ids sort by creation time.
/// </summary>
public static class FirebaseIDGenerator
{
    private const string Alphabet = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";

    public static string GenerateID()
    {
        var id = new char[20];
        long time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        for (int i = 7; i >= 0; i--)
        {
            id[i] = Alphabet[(int)(time % 64)];
            time /= 64;
        }

        for (int i = 8; i < 20; i++)
        {
            id[i] = Alphabet[RandomNumberGenerator.GetInt32(64)];
        }

        return new string(id);
    }
}
