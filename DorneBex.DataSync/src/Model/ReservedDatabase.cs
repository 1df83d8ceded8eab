/*
 * Extension methods that mark data objects as reserved by setting a ReservedName, optionally place
 * them in a collection, and turn text into identifiers. InitReserved takes the reserved id from
 * its argument, the existing ReservedName or GenerateReservedId. GenerateReservedId builds a
 * shortened, salted name from a record type, trait or placement name when the existing ids are
 * UUIDs.
 */
using DorneBex.DataSync.Model.Helpers;
using Humanizer;
using System.Diagnostics.CodeAnalysis;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Extension methods for data classes
/// </summary>
public static class ReservedDatabase
{
    /// <summary>
    /// Check if the object has reserved naming
    /// </summary>
    public static bool IsReserved<T>(this T dataobject) where T : UintaData
    {
        if (dataobject == null) return false;
        if (!string.IsNullOrEmpty(dataobject.ReservedName)) return true;
        return false;
    }

    /// <summary>
    /// Configure as reserved and add to the data collection if it isn't already
    /// </summary>
    /// <param name="container">Collection to add to. Will not be added if already added. Can be null</param>
    /// <param name="reservedId">ID to set. Sets from ReservedName if empty. Will generate an id if null</param>
    /// <param name="useCurrentUser">Not implemented</param>
    /// <typeparam name="T">Type of record to initialize</typeparam>
    public static T InitReserved<T>(this T dataobject, IList<UintaData>? container, string? reservedId, bool useCurrentUser = true) where T : UintaData
    {
        reservedId ??= dataobject.ReservedName;
        // A generated id is tried only when neither source gave one and the object already has a
        // non-empty Id.
        if (string.IsNullOrEmpty(reservedId) && dataobject.Id.Length > 0) reservedId = GenerateReservedId(dataobject);
        if (dataobject.ReservedName is not null && reservedId is not null && dataobject.ReservedName != reservedId)
            throw new InvalidOperationException("Ambiguous reserved name. ReservedName and reservedId cannot both be set differently");
        if (reservedId is not null)
            dataobject = (T)((UintaData)dataobject with { ReservedName = reservedId });

        if (container is not null)
        {
            // An equal entry that is a different instance is replaced by the returned object; when
            // none is found the object is appended.
            var i = container.IndexOf(dataobject);
            if (i >= 0) { if (!ReferenceEquals(container[i], dataobject)) container[i] = dataobject; }
            else
                container.Add(dataobject);
        }
        return dataobject;
    }

    /// <summary>
    /// Humanizer's Underscore runs first, then lowercase letters, digits and underscores are kept,
    /// slash, colon, semicolon and backslash become underscores, all else is dropped, and trailing
    /// underscores are trimmed. A leading digit gets an underscore prefix, so "2ndPlace" becomes
    /// "_2nd_place". Null or empty input gives null.
    /// </summary>
    public static string? NormalizeIdentifier(this string? identifierString)
    {
        if (string.IsNullOrEmpty(identifierString))
            return null;
        var sb = new System.Text.StringBuilder();
        identifierString = identifierString.Underscore();
        for (int i = 0; i < identifierString.Length; i++)
        {
            var c = identifierString[i];
            if (char.IsLower(c) || char.IsNumber(c) || c == '_')
            {
                if (char.IsNumber(c) && sb.Length == 0)
                    sb.Append('_');
                sb.Append(c);
            }
            else
            {
                switch (c)
                {
                    case '/':
                    case ':':
                    case ';':
                    case '\\':
                        sb.Append("_");
                        break;
                }
            }
        }
        return sb.ToString().TrimEnd('_');
    }

    /// <summary>
    /// An existing non-UUID ReservedName is kept, then a non-UUID Id longer than three characters;
    /// otherwise the object's name is used with "_" and the first four Id characters as salt,
    /// falling back to the Id itself.
    /// </summary>
    static string GenerateReservedId(UintaData data)
    {
        if (data.ReservedName is not null && !UintaId.IsUuid(data.ReservedName)) return data.ReservedName;
        if (data.Id.Length > 3 && !UintaId.IsUuid(data.Id)) return data.Id;
        string? reservedString;
        var salt = "_" + data.Id[..Math.Min(4, data.Id.Length)];
        reservedString = data switch
        {
            RecordType recordType => ToReservedName(recordType.Name, salt),
            Trait trait => ToReservedName(trait.Name, salt),
            RecordTypeTrait recordTypeTrait => ToReservedName($"{recordTypeTrait.RecordType.Name}-{recordTypeTrait.GetTraitName()}", salt),
            _ => null
        };
        return reservedString ?? data.Id;
    }

    /// <summary>
    /// Keeps only characters whose low byte is from 33 to 124. Texts over 21 characters are
    /// shortened: once 16 are kept, ".." is added and only the last five characters follow, so
    /// "abcdefghijklmnopqrstuvwxyz" gives "abcdefghijklmnop..vwxyz" plus the salt. Three kept
    /// characters or fewer give null.
    /// </summary>
    static string? ToReservedName(string text, string salt)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var sb = new System.Text.StringBuilder();
        int i = 0;
        foreach (var c in text)
        {
            i++;
            if (sb.Length > 15 && text.Length > 21)
            {
                if (sb.Length == 16) sb.Append("..");
                if (i <= text.Length - 5) continue;
            }
            if ((byte)c > 32 && (byte)c < 125) sb.Append(c);
        }
        if (sb.Length > 3)
        {
            sb.Append(salt);
            return sb.ToString();
        }

        return null;
    }
}
