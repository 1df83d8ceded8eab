using System.Collections.Generic;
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
	}
}
