/*
 * Checks and sets four receiver configuration keys against fixed targets: the elevation mask
 * angle, NMEA compatibility mode, high-precision NMEA and the SBAS PRN mask. IsOptimallyConfigured
 * reads all four in one get command and returns false at the first value that is off target.
 * ConfigureOptimally writes all four targets in one set command. Both send through
 * SendCommandWithRetry on the given receiver, while Refresh leaves the receiver untouched.
 */
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox
{
    public class ArcherGnssExpansionResetConfiguration : ReceiverConfiguration, IReceiverConfigurationOptimizer
    {
        /// <summary>
        /// 5 degrees = 0.0872665 rad  
        /// </summary>
        public const sbyte OptimalMaskAngleConfiguration = 5;

        /// <summary>
        /// false = compliant with NMEA 0183 industry-standard 
        /// </summary>
        public const bool OptimalNmeaCompatConfiguration = false;

        /// <summary>
        /// true = high precision reporting of lat/lon 
        /// </summary>
        public const bool OptimalNmeaHighPrecConfiguration = true;
        
        /// <summary>
        /// 0 = no sbas
        /// </summary>
        public const ulong OptimalSbasPrnConfiguration = 0;

        public const int ReceiverConfigurationIndex = 0;

        public static readonly ConfigurationKey MaskAngleConfigurationKey = (ConfigurationKey)0x201100A4u;
        public static readonly ConfigurationKey NmeaCompatConfigurationKey = (ConfigurationKey)0x10930003u;
        public static readonly ConfigurationKey NmeaHighPrecConfigurationKey = (ConfigurationKey)0x10930006u;
        public static readonly ConfigurationKey SbasConfigurationKey = (ConfigurationKey)0x50360006u;

        private readonly ILoggerFactory _loggerFactory;

        public ArcherGnssExpansionResetConfiguration(ILoggerFactory loggerFactory) : base(0)
        {
            _loggerFactory = loggerFactory;
        }


        public async Task<bool> IsOptimallyConfigured(IGnssReceiver receiver)
        {
            // One query covers all four keys, so the getters below read their values from this
            // single reply once it has been awaited.
            ConfigurationValueGetCommand cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), MaskAngleConfigurationKey, NmeaCompatConfigurationKey, NmeaHighPrecConfigurationKey, SbasConfigurationKey);
            await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);

            sbyte maskAngle = cmd.GetInt8(MaskAngleConfigurationKey);
            // The mask angle is an upper bound, not an exact match: a reading of 3 or 5 passes,
            // and 10 fails.
            if (maskAngle > OptimalMaskAngleConfiguration)
            {
                return false;
            }

            bool nmeaCompatFlag = cmd.GetBoolean(NmeaCompatConfigurationKey);
            bool nmeaHighPrec = cmd.GetBoolean(NmeaHighPrecConfigurationKey);
            // Both flags must match their targets, with compatibility off and high precision on;
            // either one being wrong fails the check.
            if (nmeaCompatFlag || !nmeaHighPrec)
            {
                return false;
            }

            ulong sbasPrnMask = cmd.GetUInt64(SbasConfigurationKey);
            // Any set bit in the SBAS mask fails the check, since the target is exactly zero.
            if (sbasPrnMask != OptimalSbasPrnConfiguration)
            {
                return false;
            }

            return true;
        }

        public Task ConfigureOptimally(IGnssReceiver receiver)
        {
            ConfigurationData configurationData = new ConfigurationData();
            configurationData.AddData(MaskAngleConfigurationKey, OptimalMaskAngleConfiguration);
            configurationData.AddData(NmeaCompatConfigurationKey, OptimalNmeaCompatConfiguration);
            configurationData.AddData(NmeaHighPrecConfigurationKey, OptimalNmeaHighPrecConfiguration);
            configurationData.AddData(SbasConfigurationKey, OptimalSbasPrnConfiguration);

            // Writes the targets to every configuration layer that the All flag covers, in one
            // message.
            ConfigurationValueSetCommand cmd = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(), configurationData, ConfigurationValueSetLayerFlags.All);
            return receiver.SendCommandWithRetry(cmd);
        }

        /// <summary>
        /// Completes at once without a round trip to the receiver; the receiver state is read only
        /// by IsOptimallyConfigured.
        /// </summary>
        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }
    }
}
