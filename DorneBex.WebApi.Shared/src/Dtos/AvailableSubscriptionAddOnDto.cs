/*
 * Positional record describing one subscription add-on with its type's name, application and
 * license group codes, and a quantity. Every value is set through the constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Dtos;

public record AvailableSubscriptionAddOnDto(
    string Id,
    string SubscriptionId,
    string AddOnTypeId,
    string AddOnTypeName,
    string AddOnType,
    string AddOnTypeApplication,
    string AddOnTypeLicenseGroupCodes,
    int Quantity
);
