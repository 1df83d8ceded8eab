/*
 * Asks the sync service how many records are still waiting to be pulled. It posts the table
 * descriptions as JSON to tables/pending, resolved against ServiceUri, through an HttpClient built
 * on the supplied authorization handler. The reply is a per-table list whose counts are summed
 * into one number.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace DorneBex.DataSync
{
	internal class PendingPullTrackingService : IPendingPullTrackingService, IDisposable
	{
		private readonly ILogger _logger;
		private readonly HttpClient _httpClient;

		public Uri ServiceUri { get; }

		public HttpMessageHandler AuthorizationHandler { get; }

		public PendingPullTrackingService( Uri serviceUri, HttpMessageHandler authorizationHandler, ILogger logger )
		{
			ServiceUri = serviceUri;
			AuthorizationHandler = authorizationHandler;
			_logger = logger;

			_httpClient = new HttpClient( authorizationHandler );
			_httpClient.BaseAddress = serviceUri;
		}

		public async Task<long> GetPendingPull( bool includeDeleted, params PendingTableInformation[] tableInformation )
		{
			try {
				// Relative path, resolved against the client's BaseAddress.
				string url = $@"tables/pending";
				var requestMessage = new HttpRequestMessage( HttpMethod.Post, url );

				var body = JsonConvert.SerializeObject( tableInformation );
				requestMessage.Content = new StringContent( body, Encoding.UTF8, "application/json" );

				using ( HttpResponseMessage response = await _httpClient.SendAsync( requestMessage ) ) {
					// A non-success status throws HttpRequestException, which the catch below logs
					// and rethrows.
					response.EnsureSuccessStatusCode();
					return await ReadResponse( response, includeDeleted );
				}
			}
			catch ( HttpRequestException ) {
				_logger.LogWarning( "Failed to get pending pull count" );
				throw;
			}
		}

		private static async Task<long> ReadResponse( HttpResponseMessage response, bool includeDeleted )
		{
			var responseBody = await response.Content.ReadAsStringAsync();
			var pendingTableData = JsonConvert.DeserializeObject<List<PendingTableResponse>>( responseBody );
			if ( !includeDeleted && pendingTableData != null ) {
				// When deletions are excluded and every table is either all-deleted or empty, the
				// result is 0. Example: tables {Count 5, AllDeleted true} and {Count 0} give 0
				// here, but 5 when includeDeleted is true.
				if ( pendingTableData.All( t => t.AllDeleted == true || t.Count == 0 ) ) {
					return 0;
				}
			}

			// -1 means the body deserialized to null.
			return pendingTableData != null ? pendingTableData.Sum( x => x.Count ) : -1;
		}

		public void Dispose()
		{
			// The client was built with the single-handler constructor, so disposing it also
			// disposes AuthorizationHandler.
			_httpClient.Dispose();
		}
	}
}
