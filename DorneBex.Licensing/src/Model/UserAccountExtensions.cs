/*
 * Non-destructive edits to a UserAccount's license assignments: each method copies the list, swaps
 * one element at its index for a with-modified copy and returns a new account, leaving the input
 * untouched. IndexOf and the ==/!= checks use record value equality, so a passed-in assignment is
 * found only if it equals the stored one field for field. Selection keeps at most one selected
 * assignment per TargetProduct, and removing a token also deselects its assignment.
 */
using System;
using System.Linq;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Model;

public static class UserAccountExtensions
{
    internal static UserAccount ActivateAccount(this UserAccount userAccount)
    {
        return userAccount with { IsActive = true };
    }

    internal static UserAccount DeactivateAccount(this UserAccount userAccount)
    {
        return userAccount with { IsActive = false };
    }

    public static UserAccount AddLicenseToken(this UserAccount userAccount, LicenseToken licenseToken, bool setAsActive = false)
    {
        var assignments = userAccount.LicenseAssignments.ToList();
        // Single throws if no assignment, or more than one, carries the token's
        // LicenseAssignmentId.
        var assignment = assignments.OfType<LicenseAssignment>().Single(la => la.LicenseAssignmentId == licenseToken.LicenseAssignmentId);
        var modified = assignment with { LicenseToken = licenseToken };
        var index = assignments.IndexOf(assignment);
        assignments[index] = modified;
        var result = userAccount with { LicenseAssignments = assignments.AsReadOnly() };

        if (setAsActive)
        {
            // Passes the exact element now stored, so the IndexOf inside finds it; a null
            // licenseToken throws there.
            result = result.SetSelectedLicenseAssignment(modified);
        }

        return result;
    }

    /// <summary>
    /// Finds an existing selected license for the product, and sets that one to be not selected.
    /// Sets the passed in license assignment as selected.
    /// </summary>
    /// <exception cref="System.InvalidOperationException"></exception>
    internal static UserAccount SetSelectedLicenseAssignment(this UserAccount userAccount, LicenseAssignment licenseAssignment)
    {
        // Only an assignment holding a token can be selected, so AddLicenseToken attaches the
        // token before selecting.
        if (licenseAssignment.LicenseToken is null)
        {
            throw new InvalidOperationException("This assigned license does not have a license token");
        }

        var assignments = userAccount.LicenseAssignments.ToList();
        // SingleOrDefault throws if two assignments for the product are already selected. Example:
        // A selected for product P, B passed for P; A becomes a copy with IsSelected false, then B
        // a selected copy.
        var selectedAssignment = assignments.SingleOrDefault(la => la.IsSelected && licenseAssignment.TargetProduct == la.TargetProduct);

        if (selectedAssignment is not null && selectedAssignment != licenseAssignment)
        {
            var modifiedSelectedAssignment = selectedAssignment with { IsSelected = false };
            var selectedAssignmentIndex = assignments.IndexOf(selectedAssignment);
            assignments[selectedAssignmentIndex] = modifiedSelectedAssignment;
        }

        var modifiedLicenseAssignment = licenseAssignment with { IsSelected = true };
        // If no stored element equals licenseAssignment, IndexOf returns -1 and the indexer throws
        // ArgumentOutOfRangeException.
        var index = assignments.IndexOf(licenseAssignment);
        assignments[index] = modifiedLicenseAssignment;

        var result = userAccount with
        {
            LicenseAssignments = assignments.AsReadOnly()
        };

        return result;
    }

    internal static UserAccount RemoveLicenseToken(this UserAccount userAccount, LicenseAssignment assignment)
    {
        var assignments = userAccount.LicenseAssignments.ToList();
        // Matched by id, not by value, so an outdated copy of the assignment still finds its
        // stored element.
        var match = assignments.Single(la => la.LicenseAssignmentId == assignment.LicenseAssignmentId);
        var modified = match with { LicenseToken = null };
        var index = assignments.IndexOf(match);
        assignments[index] = modified;
        var result = userAccount with { LicenseAssignments = assignments.AsReadOnly() };
        // The token-less copy equals the stored element, so the result has neither a token nor a
        // selection.
        return result.DeselectLicenseAssignment(modified);
    }

    internal static UserAccount DeselectLicenseAssignment(this UserAccount userAccount, LicenseAssignment assignment)
    {
        if (assignment is null)
        {
            return userAccount;
        }

        var assignments = userAccount.LicenseAssignments.ToList();
        // If nothing matches by value, a copy of the unchanged account is returned.
        var match = assignments.SingleOrDefault(la => la == assignment);

        if (match is not null)
        {
            var modifiedSelectedAssignment = match with { IsSelected = false };
            var selectedAssignmentIndex = assignments.IndexOf(match);
            assignments[selectedAssignmentIndex] = modifiedSelectedAssignment;
        }

        var result = userAccount with
        {
            LicenseAssignments = assignments.AsReadOnly(),
        };

        return result;
    }
}
