using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DorneBex.Core.Licensing
{
	/// <summary>
	/// Base for licence payloads; the server reports errors under the "error" key.
	/// </summary>
	public interface ILicenseServerRequest
	{
		[JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
		Dictionary<string, string> Errors { get; set; }

		/// <summary>
		/// The server's error code, sent as "code" inside "error"; null when the reply has none.
		/// </summary>
		[JsonIgnore]
		string ErrorCode => Errors is null ? null : Errors.GetValueOrDefault("code");

		/// <summary>
		/// Non-null whenever the reply carries an "error" member with any entry: its "message", or else
		/// every entry as "key: value", so a reply that reports only field errors still counts as failed.
		/// </summary>
		[JsonIgnore]
		string ErrorMessage => Errors is not { Count: > 0 }
			? null
			: Errors.GetValueOrDefault("message") ?? string.Join("; ", Errors.Select(e => $"{e.Key}: {e.Value}"));
	}
}
