namespace DorneBex.WebApi.Shared.Models.Dtos;

/// <summary>
/// A subscription of an organization, as listed in <see cref="OrganizationDto.Subscriptions"/>.
/// </summary>
public class SubscriptionDto
{
}
