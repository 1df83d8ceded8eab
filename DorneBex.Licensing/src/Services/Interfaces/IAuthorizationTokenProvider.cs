/*
 * Supplies token strings for one TargetProduct, licensed, unlicensed or best available; only the
 * licensed request accepts retry options, which default to null.
 */
using System.Threading.Tasks;
using DorneBex.Licensing.Ioc;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Services.Interfaces;

public interface IAuthorizationTokenProvider
{
    TargetProduct TargetProduct { get; }

    Task<string> GetLicensedToken(PollyRetryPolicyOptions options = default);
    Task<string> GetUnlicensedToken();
    Task<string> GetBestAvailableToken();
}
