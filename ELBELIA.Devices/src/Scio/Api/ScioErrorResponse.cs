using System;
using System.Net;
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Base shape of the error replies. Derived types add fields for particular errors, such as an
    /// expired licence.
    /// </summary>
    public class ScioErrorResponse
    {
        [JsonProperty("error_type")]
        public string ErrorType { get; set; }
        
        /// <summary>
        /// Json.NET maps this from the numeric status code in the reply, for example 403 to
        /// Forbidden.
        /// </summary>
        [JsonProperty("http_status")]         
        public HttpStatusCode HttpStatus { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// For responses that indicate the license has expired.
    /// </summary>
    public class ScioErrorLicenseExpiredResponse : ScioErrorResponse
    {
        /// <summary>
        /// The expiration of the license.
        /// </summary>
        [JsonProperty("expiration_date")]
        public DateTime ExpirationDate { get; set; }
    }
}
