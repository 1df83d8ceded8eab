/*
 * Immutable record of an account, its names, emails and license assignments; JsonIgnore keeps the
 * derived members out of serialized JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Model;

public record UserAccount(
    string UserAccountId,
    string GivenName,
    string FamilyName,
    string[] Emails,
    IReadOnlyList<LicenseAssignment> LicenseAssignments,
    bool IsActive = false)
{
    [JsonIgnore]
    public string FullName => $"{GivenName} {FamilyName}";

    /// <summary>
    /// Returns the first email address from the account.
    /// </summary>
    [JsonIgnore]
    public string Email => Emails.First();

    /// <summary>
    /// Rebuilt on every access; ToDictionary throws if two selected assignments share a
    /// TargetProduct.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<TargetProduct, LicenseAssignment> SelectedLicenses => LicenseAssignments
        .Where(la => la.IsSelected)
        .ToDictionary(la => la.TargetProduct, la => la);
}
