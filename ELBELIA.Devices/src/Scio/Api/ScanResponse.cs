using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    ///     Used for processing Scan responses from server.
    /// </summary>
    public class ScanResponse
    {
        /// <summary>
        ///     The name of the crop that that was scanned.
        /// </summary>
        [JsonProperty("crop_name")]
        public string CropName { get; set; }

        /// <summary>
        /// Any error message that were reported.
        /// </summary>
        [JsonProperty("errors")]
        public string Errors { get; set; }

        /// <summary>
        ///     A name of where the scan occurred.
        /// </summary>
        [JsonProperty("plot_id")]
        public string PlotId { get; set; }

        /// <summary>
        ///     The value for each model of the crop was checked.
        /// </summary>
        [JsonProperty("results")]
        public Dictionary<string, double?> Results { get; set; }

        /// <summary>
        ///     The id for this scan.
        /// </summary>
        [JsonProperty("scan_id")]
        public string ScanId { get; set; }

        /// <summary>
        ///     The temperature of the scanner that was used to complete this scan.
        /// </summary>
        [JsonProperty("temperature")]
        public double? Temperature { get; set; }

        /// <summary>
        /// Treats a null Results as having no model results.
        /// </summary>
        public override string ToString()
        {
            // Each model result goes on its own line, e.g. "protein:12.3" followed by the platform
            // newline. A model with no value prints as "protein:" with nothing after it.
            StringBuilder resultsString = new StringBuilder();
            foreach (KeyValuePair<string, double?> pair in Results ?? new Dictionary<string, double?>())
            {
                // Unlike the status responses, this formats the number with the current culture,
                // so the decimal separator depends on the host's locale.
                resultsString.Append(pair.Key + ":" + pair.Value + System.Environment.NewLine);
            }

            // Results already ends each entry with a newline, so no separator is added before
            // "Errors". If Results is empty, "Results:" runs straight into "Errors:".
            return $"ScanID:{ScanId}\nPlotId:{PlotId}\n" +
                   $"CropName:{CropName}\n" +
                   $"Results:{resultsString}" +
                   $"Errors:{Errors}\n";
        }
    }
}
