/*
 * Reads typed values out of a parsed JSHOW report, which maps each line type to its entries in
 * arrival order. Each getter uses the first entry of one type, reading its first field or all of
 * its fields; a missing type gives null or an empty string. One GetEnabledModes overload sends the
 * command first when it has no response yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public static class JshowCommandExtensions
    {
        /// <summary>
        /// Returns the first Age entry's first field as an integer, or null when no Age line was
        /// parsed.
        /// </summary>
        public static int? GetAge(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            if (response.ContainsKey(JshowCommand.JshowType.Age))
            {
                var ageResponse = response[JshowCommand.JshowType.Age].FirstOrDefault();
                return ageResponse.GetInt(0);
            }

            return null;
        }

        /// <summary>
        /// Keeps each mode field equal to an upper-case JMode name, in field order, and drops the
        /// rest; e.g. fields GPSONLY and XYZ give [GpsOnly]. Unlike the async overload, GloOff and
        /// GpsOnly are not paired here.
        /// </summary>
        public static IList<JMode> GetEnabledModes(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            var modes = GetModes(response);

            if (modes == null)
            {
                return null;
            }

            var allModes = Enum.GetValues(typeof(JMode)).Cast<JMode>().ToList();
            var allStringModes = allModes.Select(mode => mode.ToString().ToUpperInvariant()).ToList();

            var enabledModes = modes.Data
                                        .Select(mode => allStringModes.IndexOf(mode))
                                        .Where(enabledModeIndex => enabledModeIndex >= 0)
                                        .Select(enabledModeIndex => allModes[enabledModeIndex])
                                        .ToList();

            return enabledModes;
        }

        public static async Task<IList<JMode>> GetEnabledModes(this JshowCommand command, IGnssReceiver receiver, ILogger<JshowCommand> logger)
        {
            // The command is sent only when it has not been parsed yet; a reported failure yields
            // null.
            if (command.Response == null)
            {
                var success = await receiver.SendCommandWithSilentFailure(command, logger, _ => "Failed to get receiver modes");
                if (!success)
                    return null;
            }

            var modes = GetModes(command.Response);

            if (modes == null)
            {
                return null;
            }

            var allModes = Enum.GetValues(typeof(JMode)).Cast<JMode>().ToList();
            var allStringModes = allModes.Select(mode => mode.ToString().ToUpperInvariant()).ToList();

            var enabledModes = modes.Data
                                      .Select(mode => allStringModes.IndexOf(mode))
                                      .Where(enabledModeIndex => enabledModeIndex >= 0)
                                      .Select(enabledModeIndex => allModes[enabledModeIndex])
                                      .ToList();

            // GLONASS Modes are mutually exclusive, GPSOnly == GPS&GLOOFF
            if (enabledModes.Contains(JMode.GloOff) && !enabledModes.Contains(JMode.GpsOnly))
            {
                // Either mode implies the other, so both end up in the list whenever one was
                // reported.
                enabledModes.Add(JMode.GpsOnly);
            }

            if (enabledModes.Contains(JMode.GpsOnly) && !enabledModes.Contains(JMode.GloOff))
            {
                enabledModes.Add(JMode.GloOff);
            }

            return enabledModes;
        }

        /// <summary>
        /// Same as GetAge, for the Mask line.
        /// </summary>
        public static int? GetMask(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            if (response.ContainsKey(JshowCommand.JshowType.Mask))
            {
                var maskResponse = response[JshowCommand.JshowType.Mask].FirstOrDefault();
                return maskResponse.GetInt(0);
            }

            return null;
        }

        /// <summary>
        /// Null for a null report or one without a Modes line; otherwise the first Modes entry.
        /// </summary>
        public static JshowResponse GetModes(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            if (response == null)
            {
                return null;
            }

            if (!response.ContainsKey(JshowCommand.JshowType.Modes))
            {
                return null;
            }

            return response[JshowCommand.JshowType.Modes].FirstOrDefault();
        }

        /// <summary>
        /// Returns the first field of the first ThisPort line, or an empty string when there is
        /// none.
        /// </summary>
        public static string GetThisPortName(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> configurationData)
        {
            var thisPortName = string.Empty;

            if (configurationData.ContainsKey(JshowCommand.JshowType.ThisPort))
            {
                thisPortName = configurationData[JshowCommand.JshowType.ThisPort].First().Data[0];
            }

            return thisPortName;
        }

        /// <summary>
        /// Null here means the command has no parsed response, unlike the empty string for a
        /// response lacking a ThisPort line.
        /// </summary>
        public static string GetThisPortName(this JshowCommand command)
        {
            if (command.Response == null)
            {
                return null;
            }

            return GetThisPortName(command.Response);
        }
    }
}
