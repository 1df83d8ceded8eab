/*
 * Describes a software license as exchanged with a license server in JSON. It adds the activation
 * count, attributes, registered devices, expiry, registration state and keys to the error fields
 * of a server request.
 */
namespace DorneBex.Core.Licensing
{
	using System;
	using System.Collections.Generic;
	using Newtonsoft.Json;

	// ReSharper disable once InconsistentNaming
	public interface ILicense : ILicenseServerRequest
	{
		/// <summary>
		/// With NullValueHandling.Ignore, null properties are left out of the serialized JSON, so
		/// unset fields are not sent.
		/// </summary>
		[JsonProperty("activated", NullValueHandling = NullValueHandling.Ignore)]
		int? ActivationCount { get; set; }

		[JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
		Dictionary<string, LicenseAttribute> Attributes { get; set; }

		/// <summary>
		/// Serialized under the JSON name "machines", though exposed as Devices.
		/// </summary>
		[JsonProperty("machines", NullValueHandling = NullValueHandling.Ignore)]
		List<LicenseDevice> Devices { get; set; }

		[JsonProperty("expirationdate", NullValueHandling = NullValueHandling.Ignore)]
		DateTime? ExpirationDate { get; set; }

		/// <summary>
		/// A non-nullable bool is never null, so this field is always written, with false by
		/// default.
		/// </summary>
		[JsonProperty("registered", NullValueHandling = NullValueHandling.Ignore)]
		bool Registered { get; set; }

		[JsonProperty("regnum", NullValueHandling = NullValueHandling.Ignore)]
		string RegistrationNumber { get; set; }

		/// <summary>
		/// The plain registration number sent to the server beside the stored one.
		/// </summary>
		[JsonProperty("unencryptedregnum", NullValueHandling = NullValueHandling.Ignore)]
		string UnencryptedRegistrationNumber { get; set; }

		[JsonProperty("softwarekey", NullValueHandling = NullValueHandling.Ignore)]
		string SoftwareKey { get; set; }

		[JsonProperty("unlockcode", NullValueHandling = NullValueHandling.Ignore)]
		string UnlockCode { get; set; }
	}
}
