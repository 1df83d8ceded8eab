/*
 * Turns one JMode into a checkbox configuration parameter with the labels "ON" and "OFF". The
 * constructor picks a localized display name and description from the resource strings for that
 * mode. The mode is fixed at construction and exposed read-only through Value.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JModeParameter : CheckboxConfigurationParameter
    {
        /// <summary>
        /// Only modes with a case below are accepted; any other JMode value throws
        /// ArgumentOutOfRangeException, so an enum member added later needs its own case before a
        /// parameter can be built for it.
        /// </summary>
        public JModeParameter(JMode value)
            : base(null, false, "ON", "OFF")
        {
            // Value has to be assigned first because the switch reads it to choose the texts.
            Value = value;

            switch (Value)
            {
                case JMode.Base:
                    DisplayName = Resources.Base;
                    Description = Resources.BaseDescription;
                    break;

                case JMode.FixLoc:
                    DisplayName = Resources.FixLocMode;
                    Description = Resources.FixLocModeDescription;
                    break;

                case JMode.Forest:
                    DisplayName = Resources.Forest;
                    Description = Resources.ForestModeDescription;
                    break;

                case JMode.GloFix:
                    DisplayName = Resources.GlofixMode;
                    Description = Resources.GloFixModeDescription;
                    break;

                case JMode.GpsOnly:
                // GpsOnly and GloOff share one name and description, so parameters built from them
                // show the same text while keeping distinct Value.
                case JMode.GloOff:
                    DisplayName = Resources.GpsOnlyMode;
                    Description = Resources.GpsOnlyModeDescription;
                    break;

                case JMode.L1Only:
                    DisplayName = Resources.L1OnlyMode;
                    Description = Resources.L1OnlyModeDescription;
                    break;

                case JMode.Mixed:
                    DisplayName = Resources.MixedMode;
                    Description = Resources.MixedModeDescription;
                    break;

                case JMode.NullNmea:
                    DisplayName = Resources.NullNmeaMode;
                    Description = Resources.NULLNmeaModeDescription;
                    break;

                case JMode.SbasNoRtk:
                    DisplayName = Resources.SBASNoRtkMode;
                    Description = Resources.SBASNoRtkDescription;
                    break;

                case JMode.SbasR:
                    DisplayName = Resources.SbasRanging;
                    Description = Resources.SBASRangingDescription;
                    break;

                case JMode.SureTrack:
                    DisplayName = Resources.SureTrack;
                    Description = Resources.SureTrackDescription;
                    break;

                case JMode.TimeKeep:
                    DisplayName = Resources.NMEATimeKeep;
                    Description = Resources.NmeaTimeKeepDescription;
                    break;

                case JMode.Tunnel:
                    DisplayName = Resources.TunnelMode;
                    Description = Resources.TunnelModeDescription;
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Getter-only, so the mode cannot drift away from the texts chosen for it.
        /// </summary>
        public JMode Value { get; }
    }
}
