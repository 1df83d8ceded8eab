/*
 * Exposes an HttpClient through a disposable service contract.
 */
using System;
using System.Net.Http;

namespace DorneBex.Licensing.Services;

public interface ILicenseManagerServiceApi : IDisposable
{
    public HttpClient Client { get; }
}
