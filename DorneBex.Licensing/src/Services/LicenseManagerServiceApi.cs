/*
 * Wraps one HttpClient, created per instance with its base address set from the given URI;
 * disposing the wrapper disposes that client.
 */
namespace DorneBex.Licensing.Services
{
    public class LicenseManagerServiceApi : ILicenseManagerServiceApi, IDisposable
    {
        public HttpClient Client { get; }
        public LicenseManagerServiceApi(Uri baseUri)
        {
            Client = new HttpClient();
            Client.BaseAddress = baseUri;
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }
}
