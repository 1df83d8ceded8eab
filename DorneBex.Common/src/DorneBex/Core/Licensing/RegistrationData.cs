/*
 * Holds registration details as a JSON object for Newtonsoft.Json, with each property mapped to a
 * fixed lowercase field name. Null strings and a null error dictionary are left out of serialized
 * output, so only the fields that were set get written.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DorneBex.Core.Licensing
{
    public class RegistrationData : ILicenseServerRequest
    {
        [JsonProperty("address", NullValueHandling = NullValueHandling.Ignore)]
        public string Address { get; set; }
        [JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)]
        public string City { get; set; }
        [JsonProperty("company", NullValueHandling = NullValueHandling.Ignore)]
        public string Company { get; set; }
        [JsonProperty("country", NullValueHandling = NullValueHandling.Ignore)]
        public string Country { get; set; }
        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }
        [JsonProperty("email_confirm", NullValueHandling = NullValueHandling.Ignore)]
        public string EmailConfirm { get; set; }
        [JsonProperty("firstname", NullValueHandling = NullValueHandling.Ignore)]
        public string FirstName { get; set; }
        /// <summary>
        /// A bool can never be null, so the ignore setting never drops this field; it is always
        /// written, as false when it was not set.
        /// </summary>
        [JsonProperty("registered", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsRegistered { get; set; }
        [JsonProperty("lastname", NullValueHandling = NullValueHandling.Ignore)]
        public string LastName { get; set; }
        [JsonProperty("postalcode", NullValueHandling = NullValueHandling.Ignore)]
        public string PostalCode { get; set; }
        [JsonProperty("softwarekey", NullValueHandling = NullValueHandling.Ignore)]
        public string SoftwareKey { get; set; }
        [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
        public string State { get; set; }
        /// <summary>
        /// Maps the "error" object to a dictionary of string pairs; when that field is missing on
        /// reading, the property stays null.
        /// </summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Errors { get; set; }
    }
}
