namespace DorneBex.Gis.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // StronglyTypedResourceBuilder generated this class with the
    // StronglyTypedResourceBuilder.Create method.
    // To add or remove a member, edit your .ResX file then rerun StronglyTypedResourceBuilder.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DorneBex.Gis.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to E.
        /// </summary>
        public static string Abr_E {
            get {
                return ResourceManager.GetString("Abr_E", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to N.
        /// </summary>
        public static string Abr_N {
            get {
                return ResourceManager.GetString("Abr_N", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to S.
        /// </summary>
        public static string Abr_S {
            get {
                return ResourceManager.GetString("Abr_S", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to W.
        /// </summary>
        public static string Abr_W {
            get {
                return ResourceManager.GetString("Abr_W", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Active.
        /// </summary>
        public static string Active {
            get {
                return ResourceManager.GetString("Active", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The GNSS systems and satellite types the unit will use for calculating the GNSS position..
        /// </summary>
        public static string ActiveConstellationsDescription {
            get {
                return ResourceManager.GetString("ActiveConstellationsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Active GNSS Constellations.
        /// </summary>
        public static string ActiveGNSSConstellations {
            get {
                return ResourceManager.GetString("ActiveGNSSConstellations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Advanced Configuration.
        /// </summary>
        public static string AdvancedConfigGroup {
            get {
                return ResourceManager.GetString("AdvancedConfigGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Advanced Configuration.
        /// </summary>
        public static string AdvancedConfigurationGroup {
            get {
                return ResourceManager.GetString("AdvancedConfigurationGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto.
        /// </summary>
        public static string Auto {
            get {
                return ResourceManager.GetString("Auto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automotive.
        /// </summary>
        public static string Automotive {
            get {
                return ResourceManager.GetString("Automotive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Used for on-road driving..
        /// </summary>
        public static string AutomotiveDescription {
            get {
                return ResourceManager.GetString("AutomotiveDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option automatically selects satellites and corrections for the SBAS services available in your geographic region..
        /// </summary>
        public static string AutoSBASDescription {
            get {
                return ResourceManager.GetString("AutoSBASDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automatically determines the talker ID based on active systems..
        /// </summary>
        public static string AutoTalkerIdDescription {
            get {
                return ResourceManager.GetString("AutoTalkerIdDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Base.
        /// </summary>
        public static string Base {
            get {
                return ResourceManager.GetString("Base", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enables RTK base messages..
        /// </summary>
        public static string BaseDescription {
            get {
                return ResourceManager.GetString("BaseDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Baud Rate.
        /// </summary>
        public static string BaudRate {
            get {
                return ResourceManager.GetString("BaudRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Supported GNSS data. Always enabled..
        /// </summary>
        public static string Bin1Description {
            get {
                return ResourceManager.GetString("Bin1Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to System status data, containing internal temperature, battery voltage, external power, etc.
        ///To disable background status broadcast, use the AXSTAT:REPORT command..
        /// </summary>
        public static string Bin65Description {
            get {
                return ResourceManager.GetString("Bin65Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event message indicating that a valid GNSS solution has been computed..
        /// </summary>
        public static string Bin66Description {
            get {
                return ResourceManager.GetString("Bin66Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event message indicating that the receiver computed a valid RTKFloat solution..
        /// </summary>
        public static string Bin76Description {
            get {
                return ResourceManager.GetString("Bin76Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Atlas Correction Status. 1 Hz reporting..
        /// </summary>
        public static string Bin95Desciption {
            get {
                return ResourceManager.GetString("Bin95Desciption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Atlas Status Report. 10 second periodic reporting..
        /// </summary>
        public static string Bin96Description {
            get {
                return ResourceManager.GetString("Bin96Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Binary Messages.
        /// </summary>
        public static string BinaryMessages {
            get {
                return ResourceManager.GetString("BinaryMessages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Represented by 0x&lt;message number&gt;. For example, 0x001C equals message number &quot;28&quot; and 0x0204 equals messages number &quot;518&quot;. See file section C.4 - Binary Message Reference in Stoffel Output Messages for available binary messages..
        /// </summary>
        public static string BinaryMessagesDescription {
            get {
                return ResourceManager.GetString("BinaryMessagesDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bluetooth.
        /// </summary>
        public static string Bluetooth {
            get {
                return ResourceManager.GetString("Bluetooth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cancel.
        /// </summary>
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Caster Address.
        /// </summary>
        public static string CasterAddress {
            get {
                return ResourceManager.GetString("CasterAddress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Centimeters.
        /// </summary>
        public static string Centimeters {
            get {
                return ResourceManager.GetString("Centimeters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allows users to select their desired atlas correction service for use by the mobile unit.
        ///When set to &apos;Auto&apos;, the mobile unit will automatically selected the appropriate service for your subscription and geographic region. If set to &apos;Custom&apos;, you may manually select the desired service..
        /// </summary>
        public static string Configuration_AtlasCorrectionOptionDescription {
            get {
                return ResourceManager.GetString("Configuration_AtlasCorrectionOptionDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to How often the GNSS receiver sends battery status..
        /// </summary>
        public static string Configuration_BatteryDescription {
            get {
                return ResourceManager.GetString("Configuration_BatteryDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Battery Status.
        /// </summary>
        public static string Configuration_BatteryName {
            get {
                return ResourceManager.GetString("Configuration_BatteryName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hardware does not support Direct IP over WiFi..
        /// </summary>
        public static string Configuration_DirectIpInvalidMessage {
            get {
                return ResourceManager.GetString("Configuration_DirectIpInvalidMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allows users to select their desired Galhas correction service for use by the mobile unit.
        ///When set to &apos;Auto&apos;, the mobile unit will automatically select the appropriate service for your subscription and geographic region. If set to &apos;Custom&apos;, you may manually select the desired service..
        /// </summary>
        public static string Configuration_GalhasCorrectionOptionDescription {
            get {
                return ResourceManager.GetString("Configuration_GalhasCorrectionOptionDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choose the correction source to be used by your receiver. See receiver user guide for what to expect within your geographic region..
        /// </summary>
        public static string Configuration_GeodeCorrectionSourceDescription {
            get {
                return ResourceManager.GetString("Configuration_GeodeCorrectionSourceDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NTRIP Direct IP.
        /// </summary>
        public static string Configuration_NtripDirectIpCategoryName {
            get {
                return ResourceManager.GetString("Configuration_NtripDirectIpCategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This device only allows for one NTRIP connection at a time..
        /// </summary>
        public static string Configuration_NtripInvalidMessage {
            get {
                return ResourceManager.GetString("Configuration_NtripInvalidMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NTRIP Proxy.
        /// </summary>
        public static string Configuration_NtripProxyServerCategoryName {
            get {
                return ResourceManager.GetString("Configuration_NtripProxyServerCategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enabled.
        /// </summary>
        public static string Configuration_NtripProxyServerEnabledMessage {
            get {
                return ResourceManager.GetString("Configuration_NtripProxyServerEnabledMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proxy Server Enabled.
        /// </summary>
        public static string Configuration_NtripProxyServerEnabledParameterName {
            get {
                return ResourceManager.GetString("Configuration_NtripProxyServerEnabledParameterName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proxy Server Host.
        /// </summary>
        public static string Configuration_NtripProxyServerHostParameterName {
            get {
                return ResourceManager.GetString("Configuration_NtripProxyServerHostParameterName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proxy Server Port.
        /// </summary>
        public static string Configuration_NtripProxyServerPortParameterName {
            get {
                return ResourceManager.GetString("Configuration_NtripProxyServerPortParameterName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NTRIP RTK Protocol.
        /// </summary>
        public static string Configuration_NtripRtkProtocolCategoryName {
            get {
                return ResourceManager.GetString("Configuration_NtripRtkProtocolCategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NTRIP TLS.
        /// </summary>
        public static string Configuration_NtripTlsCategoryName {
            get {
                return ResourceManager.GetString("Configuration_NtripTlsCategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enabled.
        /// </summary>
        public static string Configuration_NtripTlsEnabledMessage {
            get {
                return ResourceManager.GetString("Configuration_NtripTlsEnabledMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TLS Enabled.
        /// </summary>
        public static string Configuration_NtripTlsEnabledParameterName {
            get {
                return ResourceManager.GetString("Configuration_NtripTlsEnabledParameterName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update rate of the GNSS receiver, in Hz..
        /// </summary>
        public static string Configuration_SpireUpdateRateDescriptionPlaceholder {
            get {
                return ResourceManager.GetString("Configuration_SpireUpdateRateDescriptionPlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA output limited to 5 Hz or below, this update rate will be reported as is..
        /// </summary>
        public static string Configuration_SpireUpdateRateNmeaLimit {
            get {
                return ResourceManager.GetString("Configuration_SpireUpdateRateNmeaLimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configurations.
        /// </summary>
        public static string Configurations {
            get {
                return ResourceManager.GetString("Configurations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Count.
        /// </summary>
        public static string Count {
            get {
                return ResourceManager.GetString("Count", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cubic Centimeters.
        /// </summary>
        public static string CubicCentimeters {
            get {
                return ResourceManager.GetString("CubicCentimeters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cubic Inches.
        /// </summary>
        public static string CubicInches {
            get {
                return ResourceManager.GetString("CubicInches", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom.
        /// </summary>
        public static string Custom {
            get {
                return ResourceManager.GetString("Custom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Specifies that the filtering algorithm should provide users with a custom balance to responsiveness and smoothness of the GNSS solution..
        /// </summary>
        public static string CustomEnvironmentDescription {
            get {
                return ResourceManager.GetString("CustomEnvironmentDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to pDPR.
        /// </summary>
        public static string DatumReferenceNmeaMessage {
            get {
                return ResourceManager.GetString("DatumReferenceNmeaMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decimal Degrees.
        /// </summary>
        public static string DecimalDegreesDisplayText {
            get {
                return ResourceManager.GetString("DecimalDegreesDisplayText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Degrees.
        /// </summary>
        public static string Degrees {
            get {
                return ResourceManager.GetString("Degrees", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Degrees Celsius.
        /// </summary>
        public static string DegreesCelcius {
            get {
                return ResourceManager.GetString("DegreesCelcius", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Degrees Fahrenheit.
        /// </summary>
        public static string DegreesFarenheit {
            get {
                return ResourceManager.GetString("DegreesFarenheit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to DDD° MM.MMMM&apos;.
        /// </summary>
        public static string DegreesMinutesDisplayText {
            get {
                return ResourceManager.GetString("DegreesMinutesDisplayText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to DDD° MM&apos;SS.SSSS&quot;.
        /// </summary>
        public static string DegreesMinutesSecondsDisplayText {
            get {
                return ResourceManager.GetString("DegreesMinutesSecondsDisplayText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Differential Corrections.
        /// </summary>
        public static string DifferentialCorrections {
            get {
                return ResourceManager.GetString("DifferentialCorrections", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Specifies whether or not to use Correcte Data over Internt, Satellite, or BeiDou (or All)..
        /// </summary>
        public static string DifferentialCorrectionsDescription {
            get {
                return ResourceManager.GetString("DifferentialCorrectionsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Direct IP.
        /// </summary>
        public static string DirectIp {
            get {
                return ResourceManager.GetString("DirectIp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download.
        /// </summary>
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download Mount Points.
        /// </summary>
        public static string DownloadMountPoints {
            get {
                return ResourceManager.GetString("DownloadMountPoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option allows you to be able to use SBAS corrections broadcast by the EGNOS system.
        ///EGNOS broadcasts L1 SBAS corrections for the European region..
        /// </summary>
        public static string EgnosDescription {
            get {
                return ResourceManager.GetString("EgnosDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Elevation Mask Angle.
        /// </summary>
        public static string ElevationMaskAngle {
            get {
                return ResourceManager.GetString("ElevationMaskAngle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Satellites below this angle above the horizon will be rejected from position calculations..
        /// </summary>
        public static string ElevationMaskAngleDescription {
            get {
                return ResourceManager.GetString("ElevationMaskAngleDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Emulated NMEA.
        /// </summary>
        public static string EmulatedNmeaReceiver {
            get {
                return ResourceManager.GetString("EmulatedNmeaReceiver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Emulator is already running.
        /// </summary>
        public static string EmulatorAlreadyRunning {
            get {
                return ResourceManager.GetString("EmulatorAlreadyRunning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enabled Correction Sources.
        /// </summary>
        public static string EnabledCorrectionSources {
            get {
                return ResourceManager.GetString("EnabledCorrectionSources", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Specifies which correction data is used to enhance the accuracy of a RTCM position fix..
        /// </summary>
        public static string EnabledCorrectionSourcesDescription {
            get {
                return ResourceManager.GetString("EnabledCorrectionSourcesDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Regardless of this setting, RTK is always prioritized when available..
        /// </summary>
        public static string EnabledCorrectionSourcesRtkNote {
            get {
                return ResourceManager.GetString("EnabledCorrectionSourcesRtkNote", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Environment.
        /// </summary>
        public static string Environment {
            get {
                return ResourceManager.GetString("Environment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sets the filtering algorithm to specific environmental conditions..
        /// </summary>
        public static string EnvironmentDescription {
            get {
                return ResourceManager.GetString("EnvironmentDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set Factory Defaults.
        /// </summary>
        public static string FactoryReset {
            get {
                return ResourceManager.GetString("FactoryReset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Perform a factory reset.
        /// </summary>
        public static string FactoryResetDescription {
            get {
                return ResourceManager.GetString("FactoryResetDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This operation will overwrite any existing configuration..
        /// </summary>
        public static string FactoryResetWarning {
            get {
                return ResourceManager.GetString("FactoryResetWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to enable NMEA messages.
        /// </summary>
        public static string FailedToEnableNmea {
            get {
                return ResourceManager.GetString("FailedToEnableNmea", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to initiate NTRIP connection.
        /// </summary>
        public static string FailedToInitiateNtripConnection {
            get {
                return ResourceManager.GetString("FailedToInitiateNtripConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to receive GGA.
        /// </summary>
        public static string FailedToReceiveGga {
            get {
                return ResourceManager.GetString("FailedToReceiveGga", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to get current {0} configuration ({1}).
        /// </summary>
        public static string FailedToRefreshConfigurationFormat {
            get {
                return ResourceManager.GetString("FailedToRefreshConfigurationFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to provide list of known configurations.
        /// </summary>
        public static string FailedToRefreshConfigurations {
            get {
                return ResourceManager.GetString("FailedToRefreshConfigurations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to provide list of known configurations.
        /// </summary>
        public static string FailedToRefreshEnvironment {
            get {
                return ResourceManager.GetString("FailedToRefreshEnvironment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to refresh {0}.
        /// </summary>
        public static string FailedToRefreshFormat {
            get {
                return ResourceManager.GetString("FailedToRefreshFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to save change.
        /// </summary>
        public static string FailedToSave {
            get {
                return ResourceManager.GetString("FailedToSave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to save update rate.
        /// </summary>
        public static string FailedToSaveUpdateRate {
            get {
                return ResourceManager.GetString("FailedToSaveUpdateRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to set update rate.
        /// </summary>
        public static string FailedToSetUpdateRate {
            get {
                return ResourceManager.GetString("FailedToSetUpdateRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fast.
        /// </summary>
        public static string Fast {
            get {
                return ResourceManager.GetString("Fast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uses a higher time constant for position output, resulting in faster response to movements. Suitable for applications requiring rapid motion detection..
        /// </summary>
        public static string FastDescription {
            get {
                return ResourceManager.GetString("FastDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Feet.
        /// </summary>
        public static string Feet {
            get {
                return ResourceManager.GetString("Feet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Feet Per Second.
        /// </summary>
        public static string FeetPerSecond {
            get {
                return ResourceManager.GetString("FeetPerSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GLO Fix Location Mode.
        /// </summary>
        public static string FixLocMode {
            get {
                return ResourceManager.GetString("FixLocMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configures the GLONASS Fix Location Mode method relative to the GPS L1 clock..
        /// </summary>
        public static string FixLocModeDescription {
            get {
                return ResourceManager.GetString("FixLocModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2D.
        /// </summary>
        public static string FixType2D {
            get {
                return ResourceManager.GetString("FixType2D", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3D.
        /// </summary>
        public static string FixType3D {
            get {
                return ResourceManager.GetString("FixType3D", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not Available.
        /// </summary>
        public static string FixTypeNotAvailable {
            get {
                return ResourceManager.GetString("FixTypeNotAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Forest.
        /// </summary>
        public static string Forest {
            get {
                return ResourceManager.GetString("Forest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Designed for areas like under trees, suppressing multipath signals in dense foilage to work well in rectangular and diamond canopy..
        /// </summary>
        public static string ForestEnvironmentDescription {
            get {
                return ResourceManager.GetString("ForestEnvironmentDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use in areas with heavy tree coverage to suppresses multipath signal..
        /// </summary>
        public static string ForestModeDescription {
            get {
                return ResourceManager.GetString("ForestModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option allows you to be able to use SBAS corrections broadcast by the GAGAN system.
        ///GAGAN broadcasts L1 SBAS corrections for the Indian region..
        /// </summary>
        public static string GaganDescription {
            get {
                return ResourceManager.GetString("GaganDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enables SBAS broadcast corrections..
        /// </summary>
        public static string GBSNMMEADescription {
            get {
                return ResourceManager.GetString("GBSNMMEADescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generic NMEA.
        /// </summary>
        public static string GenericNmeaReceiver {
            get {
                return ResourceManager.GetString("GenericNmeaReceiver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Byte[].
        /// </summary>
        public static byte[] Geode_BT53H_1_1_8 {
            get {
                object obj = ResourceManager.GetObject("Geode_BT53H_1_1_8", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Byte[].
        /// </summary>
        public static byte[] Geode_BT53H_BT53I_2_1_6 {
            get {
                object obj = ResourceManager.GetObject("Geode_BT53H_BT53I_2_1_6", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Byte[].
        /// </summary>
        public static byte[] Geode_BT53I_1_1_8 {
            get {
                object obj = ResourceManager.GetObject("Geode_BT53I_1_1_8", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Geode.
        /// </summary>
        public static string GeodeReceiverName {
            get {
                return ResourceManager.GetString("GeodeReceiverName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GPS fix data (transmission rate determined by GNSS output rate)..
        /// </summary>
        public static string GGANmeaDescription {
            get {
                return ResourceManager.GetString("GGANmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Geographic position with time of position fix with status (transmission rate determined by GNSS output rate)..
        /// </summary>
        public static string GllNmeaDescription {
            get {
                return ResourceManager.GetString("GllNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GLONASS Fix Location Mode.
        /// </summary>
        public static string GlofixMode {
            get {
                return ResourceManager.GetString("GlofixMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configures the GLONASS Fix Location Mode method relative to the GPS L1 clock..
        /// </summary>
        public static string GloFixModeDescription {
            get {
                return ResourceManager.GetString("GloFixModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GLONASS.
        /// </summary>
        public static string GLONASS {
            get {
                return ResourceManager.GetString("GLONASS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enables GLONASS NMEA messages..
        /// </summary>
        public static string GLONASSDescription {
            get {
                return ResourceManager.GetString("GLONASSDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GPS fix data for one or more GNSS systems (transmission rate determined by GNSS output rate)..
        /// </summary>
        public static string GnsNmeaDescription {
            get {
                return ResourceManager.GetString("GnsNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GNSS Receivers.
        /// </summary>
        public static string GNSS {
            get {
                return ResourceManager.GetString("GNSS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configures the GNSS receiver&apos;s broadcast options..
        /// </summary>
        public static string GnssConstellations {
            get {
                return ResourceManager.GetString("GnssConstellations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Defines the GNSS constellations utilized for position calculations..
        /// </summary>
        public static string GnssConstellationsDescription {
            get {
                return ResourceManager.GetString("GnssConstellationsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A GnssPosition with {0} must initialize the Latitude and Longitude properties or one, but not both, of the DegreesMinutes or DegreesMinutesSeconds..
        /// </summary>
        public static string GnssPosition_InvalidFormatString {
            get {
                return ResourceManager.GetString("GnssPosition_InvalidFormatString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GNSS talker ID (seen in GNSS NMEA sentences), only available in matched priority mode..
        /// </summary>
        public static string GNTalkerDescription {
            get {
                return ResourceManager.GetString("GNTalkerDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sets GP/GNSS NMEA to the specific talker ID..
        /// </summary>
        public static string GNTalkerIdDescription {
            get {
                return ResourceManager.GetString("GNTalkerIdDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GPS.
        /// </summary>
        public static string GPS {
            get {
                return ResourceManager.GetString("GPS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option allows you to get SBAS corrections from WAAS..
        /// </summary>
        public static string GpsDescription {
            get {
                return ResourceManager.GetString("GpsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GPS-Only Mode.
        /// </summary>
        public static string GpsOnlyMode {
            get {
                return ResourceManager.GetString("GpsOnlyMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enables GPS-only mode..
        /// </summary>
        public static string GpsOnlyModeDescription {
            get {
                return ResourceManager.GetString("GpsOnlyModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enables NMEA talker ID as GP (seen in GPS NMEA sentences), only available in matched priority mode..
        /// </summary>
        public static string GPTalkerDescription {
            get {
                return ResourceManager.GetString("GPTalkerDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sets GP/GNSS NMEA to the specific talker ID..
        /// </summary>
        public static string GPTalkerIdDescription {
            get {
                return ResourceManager.GetString("GPTalkerIdDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Grams.
        /// </summary>
        public static string Grams {
            get {
                return ResourceManager.GetString("Grams", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Range residuals. Enabled in matched priority mode or when Base is enabled..
        /// </summary>
        public static string GrsNmeaDescription {
            get {
                return ResourceManager.GetString("GrsNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GNSS receiver operating mode, satellites used, and DOP values (transmission rate determined by GNSS output rate)..
        /// </summary>
        public static string GSANmeaDescription {
            get {
                return ResourceManager.GetString("GSANmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rover receiver differential update / position reporting..
        /// </summary>
        public static string GSTNmeaDescription {
            get {
                return ResourceManager.GetString("GSTNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Satellites in view (transmission rate determined by GNSS output rate)..
        /// </summary>
        public static string GSVNmeaDescription {
            get {
                return ResourceManager.GetString("GSVNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hard Reset.
        /// </summary>
        public static string HardReset {
            get {
                return ResourceManager.GetString("HardReset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ensure checkbox next to desired feature is enabled for optimal performance and product functionality..
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ActivationsDescription {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ActivationsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Feature Activations.
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ActivationsName {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ActivationsName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Displays the features currently available on your receiver..
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ActiveDescription {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ActiveDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Available Features.
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ActiveName {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ActiveName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use this box to apply codes to unlock new features. Once a code has been applied successfully, continue with gathering checkbox next to desired feature activation..
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ApplyCodeDescription {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ApplyCodeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter 16-digit code here...
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ApplyCodeEntryDescription {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ApplyCodeEntryDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Apply Code.
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ApplyCodeEntryName {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ApplyCodeEntryName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This box was left intentionally blank..
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ApplyCodeName {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ApplyCodeName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Denotes expiration date(s) for subscription(s) acitvated on receiver, otherwise shows No Expiration for factory feature activations without expiration..
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ExpirationDescription {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ExpirationDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Expiration.
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ExpirationName {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ExpirationName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Denotes the 9-digit alpha-numeric identification numbers assigned to each receiver..
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_SerialNumberDescription {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_SerialNumberDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Device Serial Number.
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_SerialNumberName {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_SerialNumberName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use this link to view information on the available Geode performance levels..
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_UpgradeGeodeDescription {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_UpgradeGeodeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upgrade Your Geode&apos;s Performance.
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_UpgradeGeodeName {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_UpgradeGeodeName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Ons.
        /// </summary>
        public static string HemisphereSubscriptionConfiguration_ViewAvailableFeaturesName {
            get {
                return ResourceManager.GetString("HemisphereSubscriptionConfiguration_ViewAvailableFeaturesName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host name.
        /// </summary>
        public static string HostName {
            get {
                return ResourceManager.GetString("HostName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inches.
        /// </summary>
        public static string Inches {
            get {
                return ResourceManager.GetString("Inches", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Internal GNSS.
        /// </summary>
        public static string InternalGNSS {
            get {
                return ResourceManager.GetString("InternalGNSS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid mount point..
        /// </summary>
        public static string InvalidMountpointError {
            get {
                return ResourceManager.GetString("InvalidMountpointError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid mount point..
        /// </summary>
        public static string InvalidMountPointException {
            get {
                return ResourceManager.GetString("InvalidMountPointException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid unit provided for speed: {f0}.
        /// </summary>
        public static string InvalidUnitForSpeed {
            get {
                return ResourceManager.GetString("InvalidUnitForSpeed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kilograms.
        /// </summary>
        public static string Kilograms {
            get {
                return ResourceManager.GetString("Kilograms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kilometers.
        /// </summary>
        public static string Kilometers {
            get {
                return ResourceManager.GetString("Kilometers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kilometers Per Hour.
        /// </summary>
        public static string KilometersPerHour {
            get {
                return ResourceManager.GetString("KilometersPerHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Knots.
        /// </summary>
        public static string Knots {
            get {
                return ResourceManager.GetString("Knots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Knots.
        /// </summary>
        public static string KnotsStr {
            get {
                return ResourceManager.GetString("KnotsStr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} (kph).
        /// </summary>
        public static string KphFormat {
            get {
                return ResourceManager.GetString("KphFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to L1-Only Mode.
        /// </summary>
        public static string L1OnlyMode {
            get {
                return ResourceManager.GetString("L1OnlyMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set the GNSS processing to only use the GPS L1 signal..
        /// </summary>
        public static string L1OnlyModeDescription {
            get {
                return ResourceManager.GetString("L1OnlyModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lost connection to NTRIP.
        /// </summary>
        public static string LostNtripConnectionError {
            get {
                return ResourceManager.GetString("LostNtripConnectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Go to Subscription Service Manager.
        /// </summary>
        public static string ManageSubscriptions {
            get {
                return ResourceManager.GetString("ManageSubscriptions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mask Angle (Deg).
        /// </summary>
        public static string MaskAngle {
            get {
                return ResourceManager.GetString("MaskAngle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sets the elevation of mask angle..
        /// </summary>
        public static string MaskAngleDescription {
            get {
                return ResourceManager.GetString("MaskAngleDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Meter.
        /// </summary>
        public static string Meter {
            get {
                return ResourceManager.GetString("Meter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} (m/s).
        /// </summary>
        public static string MeterPerSecondFormat {
            get {
                return ResourceManager.GetString("MeterPerSecondFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Meters Per Second.
        /// </summary>
        public static string MetersPerSecond {
            get {
                return ResourceManager.GetString("MetersPerSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Micro Seconds.
        /// </summary>
        public static string MicroSeconds {
            get {
                return ResourceManager.GetString("MicroSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Miles.
        /// </summary>
        public static string Miles {
            get {
                return ResourceManager.GetString("Miles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Miles Per Hour.
        /// </summary>
        public static string MilesPerHour {
            get {
                return ResourceManager.GetString("MilesPerHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Milliseconds.
        /// </summary>
        public static string Milliseconds {
            get {
                return ResourceManager.GetString("Milliseconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mixed Mode.
        /// </summary>
        public static string MixedMode {
            get {
                return ResourceManager.GetString("MixedMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There are more satellites available to outputs the GP/GN NMEA than other NMEA which can only output info on 12 satellites..
        /// </summary>
        public static string MixedModeDescription {
            get {
                return ResourceManager.GetString("MixedModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mount Point.
        /// </summary>
        public static string MountPoint {
            get {
                return ResourceManager.GetString("MountPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mount Point.
        /// </summary>
        public static string MountPoints {
            get {
                return ResourceManager.GetString("MountPoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option allows you to receive L1 SBAS corrections broadcast by the MSAS system, and is utilized by the QZSS satellites.
        ///MSAS broadcasts L1 SBAS corrections for the Asian north-western Pacific region..
        /// </summary>
        public static string MsasDescription {
            get {
                return ResourceManager.GetString("MsasDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nautical Miles.
        /// </summary>
        public static string NauticalMiles {
            get {
                return ResourceManager.GetString("NauticalMiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA Data Timeout.
        /// </summary>
        public static string NMEADataTimeout {
            get {
                return ResourceManager.GetString("NMEADataTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA is coming at a variable rate..
        /// </summary>
        public static string NmeaIsComingAtVariableRate {
            get {
                return ResourceManager.GetString("NmeaIsComingAtVariableRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA Logging.
        /// </summary>
        public static string NmeaLogging {
            get {
                return ResourceManager.GetString("NmeaLogging", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA Logging.
        /// </summary>
        public static string NMEALoggingConfigGroup {
            get {
                return ResourceManager.GetString("NMEALoggingConfigGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA Messages.
        /// </summary>
        public static string NMEAMessages {
            get {
                return ResourceManager.GetString("NMEAMessages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The NMEAMessages sent by the device is disabled by default..
        /// </summary>
        public static string NMEAMessagesDescription {
            get {
                return ResourceManager.GetString("NMEAMessagesDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: Sentence provided contains invalid checksum..
        /// </summary>
        public static string NmeaParseFailMessage {
            get {
                return ResourceManager.GetString("NmeaParseFailMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Increased NMEA Data Precision.
        /// </summary>
        public static string NmeaPrecisionConfiguration {
            get {
                return ResourceManager.GetString("NmeaPrecisionConfiguration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Make more NMEA values more precise than defined by NMEA standard..
        /// </summary>
        public static string NmeaPrecisionDescription {
            get {
                return ResourceManager.GetString("NmeaPrecisionDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA Sentences.
        /// </summary>
        public static string NMEASentences {
            get {
                return ResourceManager.GetString("NMEASentences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sets the NMEA message that the receiver sends..
        /// </summary>
        public static string NMEASentencesDescription {
            get {
                return ResourceManager.GetString("NMEASentencesDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The checksum cannot be parsed from NmeaString: {nmeaString}.
        /// </summary>
        public static string NmeaString_ChecksumCannotBeParsed {
            get {
                return ResourceManager.GetString("NmeaString_ChecksumCannotBeParsed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA Talker ID.
        /// </summary>
        public static string NmeaTalkerId {
            get {
                return ResourceManager.GetString("NmeaTalkerId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sets the NMEA talker ID to the specified character for the GP/GLN/GN NMEA messages..
        /// </summary>
        public static string NmeaTalkerIdDescription {
            get {
                return ResourceManager.GetString("NmeaTalkerIdDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NMEA &amp; TimeKeep.
        /// </summary>
        public static string NMEATimeKeep {
            get {
                return ResourceManager.GetString("NMEATimeKeep", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enables timekeep NMEA..
        /// </summary>
        public static string NmeaTimeKeepDescription {
            get {
                return ResourceManager.GetString("NmeaTimeKeepDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No data received from expansion module after expected time. A soft reset of the GNSS receiver will be initiated..
        /// </summary>
        public static string NoDataFromGnssExpansionMessage {
            get {
                return ResourceManager.GetString("NoDataFromGnssExpansionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No logging enabled.
        /// </summary>
        public static string NoLoggingEnabled {
            get {
                return ResourceManager.GetString("NoLoggingEnabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NTRIP Caster is invalid. Configuration will be saved. Click Start to apply settings..
        /// </summary>
        public static string NtripCasterInvalid {
            get {
                return ResourceManager.GetString("NtripCasterInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NTRIP.
        /// </summary>
        public static string NTRIPConfiguration {
            get {
                return ResourceManager.GetString("NTRIPConfiguration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configures the Network Transport of RTCM over Internet Protocol (NTRIP) settings..
        /// </summary>
        public static string NtripConfigurationGroup {
            get {
                return ResourceManager.GetString("NtripConfigurationGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NTRIP Connection.
        /// </summary>
        public static string NTRIPConnection {
            get {
                return ResourceManager.GetString("NTRIPConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NTRIP Unauthorized.
        /// </summary>
        public static string NtripUnauthorized {
            get {
                return ResourceManager.GetString("NtripUnauthorized", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disable NMEA messages.
        /// </summary>
        public static string NullNmeaMode {
            get {
                return ResourceManager.GetString("NullNmeaMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disables NMEA output messages from the receiver..
        /// </summary>
        public static string NULLNmeaModeDescription {
            get {
                return ResourceManager.GetString("NULLNmeaModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to #0.0.
        /// </summary>
        public static string NumberFormatOptional1Decimal {
            get {
                return ResourceManager.GetString("NumberFormatOptional1Decimal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to #0.00.
        /// </summary>
        public static string NumberFormatOptional2Decimal {
            get {
                return ResourceManager.GetString("NumberFormatOptional2Decimal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Off.
        /// </summary>
        public static string Off {
            get {
                return ResourceManager.GetString("Off", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to OK.
        /// </summary>
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open Sky.
        /// </summary>
        public static string OpenSky {
            get {
                return ResourceManager.GetString("OpenSky", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Used for operating in an open sky environment and where multipath is present..
        /// </summary>
        public static string OpenSkyDescription {
            get {
                return ResourceManager.GetString("OpenSkyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password.
        /// </summary>
        public static string PasswordCap {
            get {
                return ResourceManager.GetString("PasswordCap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pedestrian.
        /// </summary>
        public static string Pedestrian {
            get {
                return ResourceManager.GetString("Pedestrian", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Position change fast, walking speed..
        /// </summary>
        public static string PedestrianDescription {
            get {
                return ResourceManager.GetString("PedestrianDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent.
        /// </summary>
        public static string Percent {
            get {
                return ResourceManager.GetString("Percent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Performance NMEA Receiver for Millimeter.
        /// </summary>
        public static string PerformanceNMEAReceiverType {
            get {
                return ResourceManager.GetString("PerformanceNMEAReceiverType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Port.
        /// </summary>
        public static string Port {
            get {
                return ResourceManager.GetString("Port", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Portable.
        /// </summary>
        public static string Portable {
            get {
                return ResourceManager.GetString("Portable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Position change slow, walking/running speed..
        /// </summary>
        public static string PortableDescription {
            get {
                return ResourceManager.GetString("PortableDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pounds.
        /// </summary>
        public static string Pounds {
            get {
                return ResourceManager.GetString("Pounds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ranging.
        /// </summary>
        public static string Ranging {
            get {
                return ResourceManager.GetString("Ranging", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allows for the use of SBAS L1 range corrections..
        /// </summary>
        public static string RangingDescription {
            get {
                return ResourceManager.GetString("RangingDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10 Hz.
        /// </summary>
        public static string Rate10Hz {
            get {
                return ResourceManager.GetString("Rate10Hz", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 Hz.
        /// </summary>
        public static string Rate1Hz {
            get {
                return ResourceManager.GetString("Rate1Hz", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 20 Hz.
        /// </summary>
        public static string Rate20Hz {
            get {
                return ResourceManager.GetString("Rate20Hz", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2 Hz.
        /// </summary>
        public static string Rate2Hz {
            get {
                return ResourceManager.GetString("Rate2Hz", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 4 Hz.
        /// </summary>
        public static string Rate4Hz {
            get {
                return ResourceManager.GetString("Rate4Hz", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 5 Hz.
        /// </summary>
        public static string Rate5Hz {
            get {
                return ResourceManager.GetString("Rate5Hz", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 5 Second.
        /// </summary>
        public static string Rate5Sec {
            get {
                return ResourceManager.GetString("Rate5Sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Receiver Mode.
        /// </summary>
        public static string ReceiverMode {
            get {
                return ResourceManager.GetString("ReceiverMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sets the receiver mode..
        /// </summary>
        public static string ReceiverModeDescription {
            get {
                return ResourceManager.GetString("ReceiverModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reset Receiver.
        /// </summary>
        public static string ReceiverReset {
            get {
                return ResourceManager.GetString("ReceiverReset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reduce NMEA Data Warning.
        /// </summary>
        public static string ReduceNmeaWarningCaption {
            get {
                return ResourceManager.GetString("ReduceNmeaWarningCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to High NMEA precision is enabled. Reducing the number of enabled NMEA sentences is recommended. Reducing enabled NMEA sentences can be done in the Messages section under &quot;NMEA Sentences&quot;..
        /// </summary>
        public static string ReduceNmeaWarningMessage {
            get {
                return ResourceManager.GetString("ReduceNmeaWarningMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configuration updated. Perform a reset for the new setting to take effect..
        /// </summary>
        public static string Reset_Receiver_Prompt {
            get {
                return ResourceManager.GetString("Reset_Receiver_Prompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reset.
        /// </summary>
        public static string ResetReceiver {
            get {
                return ResourceManager.GetString("ResetReceiver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore Defaults.
        /// </summary>
        public static string RestoreDefaults {
            get {
                return ResourceManager.GetString("RestoreDefaults", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Differential GNSS correction type, datum ID and correction latency (transmission rate determined by GNSS output rate)..
        /// </summary>
        public static string RLMNmeaDescription {
            get {
                return ResourceManager.GetString("RLMNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recommended GNSS data, data valid (transmission rate determined by GNSS output rate)..
        /// </summary>
        public static string RMCNmeaDescription {
            get {
                return ResourceManager.GetString("RMCNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Position error estimates (transmission rate determined by GNSS output rate)..
        /// </summary>
        public static string RRENmeaDescription {
            get {
                return ResourceManager.GetString("RRENmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RTK Fix.
        /// </summary>
        public static string RTKFix {
            get {
                return ResourceManager.GetString("RTKFix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RTK Float.
        /// </summary>
        public static string RTKFloat {
            get {
                return ResourceManager.GetString("RTKFloat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SBAS.
        /// </summary>
        public static string SBAS {
            get {
                return ResourceManager.GetString("SBAS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are configuration requires SBAS be configured for {0} to work. You may be prompted as such if you enable a service that contains SBAS..
        /// </summary>
        public static string SBASConfigureWarning {
            get {
                return ResourceManager.GetString("SBASConfigureWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allows users to select their desired SBAS correction service for use by the mobile unit.
        ///When set to &apos;Auto&apos;, the mobile unit will automatically select the appropriate download service for your subscription and the geographic region.  If set to &apos;Custom&apos;, you may manually select the desired figuration option..
        /// </summary>
        public static string SbasCorrectionOptionDescription {
            get {
                return ResourceManager.GetString("SbasCorrectionOptionDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SBAS corrections from satellites built by Geostationary Earth Orbit (Spaca-based Augmentation Service)..
        /// </summary>
        public static string SBASDescription {
            get {
                return ResourceManager.GetString("SBASDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option disables SBAS. Select this option if you would not like to use SBAS corrections..
        /// </summary>
        public static string SbasNoneDescription {
            get {
                return ResourceManager.GetString("SbasNoneDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disables RTK..
        /// </summary>
        public static string SBASNoRtkDescription {
            get {
                return ResourceManager.GetString("SBASNoRtkDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RTK not enabled..
        /// </summary>
        public static string SBASNoRtkMode {
            get {
                return ResourceManager.GetString("SBASNoRtkMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SBAS Ranging.
        /// </summary>
        public static string SbasRanging {
            get {
                return ResourceManager.GetString("SbasRanging", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option allows you to make SBAS available for pseudo range corrections. This setting is required for SBAS corrections..
        /// </summary>
        public static string SBASRangingDescription {
            get {
                return ResourceManager.GetString("SBASRangingDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SBAS.
        /// </summary>
        public static string SBASSatelliteAckronym {
            get {
                return ResourceManager.GetString("SBASSatelliteAckronym", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SBAS Services.
        /// </summary>
        public static string SBASServices {
            get {
                return ResourceManager.GetString("SBASServices", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configures the SBAS satellite service..
        /// </summary>
        public static string SBASServicesDescription {
            get {
                return ResourceManager.GetString("SBASServicesDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option allows you to be able to receive SBAS corrections..
        /// </summary>
        public static string SBASUbloxDescription {
            get {
                return ResourceManager.GetString("SBASUbloxDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option allows you to be able to use SBAS corrections broadcast by the SDCM system.
        ///SDCM broadcasts L1 SBAS corrections for the Siberian area near the Russian region..
        /// </summary>
        public static string SdcmDescription {
            get {
                return ResourceManager.GetString("SdcmDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send GGA-Position to Caster.
        /// </summary>
        public static string SendGGAToCaster {
            get {
                return ResourceManager.GetString("SendGGAToCaster", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SensorDriver: NMEA messages displayed below are not comprehensive. This is a subset of certain messages required for Hxpro software.
        ///CCGRT - Custom Hemisphere NMEA that lists some RT related parameters
        ///CCETF - Mode 1, ECEF centric, float
        ///The message below are deprecated / legacy and therefore are not used by SensorDriver: soft reset, save configuration, NTP, NMEA mask..
        /// </summary>
        public static string SensorDriverNmeaMessagesNote {
            get {
                return ResourceManager.GetString("SensorDriverNmeaMessagesNote", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Serial.
        /// </summary>
        public static string Serial {
            get {
                return ResourceManager.GetString("Serial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Serial port is closed..
        /// </summary>
        public static string SerialPortClosedError {
            get {
                return ResourceManager.GetString("SerialPortClosedError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set Factory Defaults.
        /// </summary>
        public static string SetFactoryDefaults {
            get {
                return ResourceManager.GetString("SetFactoryDefaults", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to cm3.
        /// </summary>
        public static string ShortCentimeterCubed {
            get {
                return ResourceManager.GetString("ShortCentimeterCubed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to cm.
        /// </summary>
        public static string ShortCentiMeters {
            get {
                return ResourceManager.GetString("ShortCentiMeters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Count.
        /// </summary>
        public static string ShortCount {
            get {
                return ResourceManager.GetString("ShortCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deg.
        /// </summary>
        public static string ShortDegrees {
            get {
                return ResourceManager.GetString("ShortDegrees", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to C.
        /// </summary>
        public static string ShortDegreesCelsius {
            get {
                return ResourceManager.GetString("ShortDegreesCelsius", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to F.
        /// </summary>
        public static string ShortDegreesFahrenheit {
            get {
                return ResourceManager.GetString("ShortDegreesFahrenheit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ft.
        /// </summary>
        public static string ShortFeet {
            get {
                return ResourceManager.GetString("ShortFeet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ft/s.
        /// </summary>
        public static string ShortFeetPerSecond {
            get {
                return ResourceManager.GetString("ShortFeetPerSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to g.
        /// </summary>
        public static string ShortGrams {
            get {
                return ResourceManager.GetString("ShortGrams", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to in3.
        /// </summary>
        public static string ShortInchCubed {
            get {
                return ResourceManager.GetString("ShortInchCubed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to in.
        /// </summary>
        public static string ShortInches {
            get {
                return ResourceManager.GetString("ShortInches", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to KG.
        /// </summary>
        public static string ShortKiloGrams {
            get {
                return ResourceManager.GetString("ShortKiloGrams", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Km.
        /// </summary>
        public static string ShortKiloMeters {
            get {
                return ResourceManager.GetString("ShortKiloMeters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to km/h.
        /// </summary>
        public static string ShortKilometersPerHour {
            get {
                return ResourceManager.GetString("ShortKilometersPerHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to m.
        /// </summary>
        public static string ShortMeter {
            get {
                return ResourceManager.GetString("ShortMeter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to m/s.
        /// </summary>
        public static string ShortMetersPerSecond {
            get {
                return ResourceManager.GetString("ShortMetersPerSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to µs.
        /// </summary>
        public static string ShortMicroSeconds {
            get {
                return ResourceManager.GetString("ShortMicroSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mi.
        /// </summary>
        public static string ShortMiles {
            get {
                return ResourceManager.GetString("ShortMiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mph.
        /// </summary>
        public static string ShortMilesPerHour {
            get {
                return ResourceManager.GetString("ShortMilesPerHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ms.
        /// </summary>
        public static string ShortMilliSeconds {
            get {
                return ResourceManager.GetString("ShortMilliSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NM.
        /// </summary>
        public static string ShortNauticalMiles {
            get {
                return ResourceManager.GetString("ShortNauticalMiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %.
        /// </summary>
        public static string ShortPercent {
            get {
                return ResourceManager.GetString("ShortPercent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lb.
        /// </summary>
        public static string ShortPounds {
            get {
                return ResourceManager.GetString("ShortPounds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to yd.
        /// </summary>
        public static string ShortYards {
            get {
                return ResourceManager.GetString("ShortYards", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allows users to select their desired SLAS/MADOCA correction service for use by the mobile unit.
        ///When set to &apos;Auto&apos;, the mobile unit will automatically selected the appropriate service for your subscription and geographic region. If set to &apos;Custom&apos;, you may manually select the desired service..
        /// </summary>
        public static string SlasCorrectionOptionDescription {
            get {
                return ResourceManager.GetString("SlasCorrectionOptionDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Soft Reset.
        /// </summary>
        public static string SoftReset {
            get {
                return ResourceManager.GetString("SoftReset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option uses L1 and L2 broadcast corrections received by NovAtels WAAS and SAPOS..
        /// </summary>
        public static string SpanDescription {
            get {
                return ResourceManager.GetString("SpanDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start.
        /// </summary>
        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting....
        /// </summary>
        public static string Starting_ {
            get {
                return ResourceManager.GetString("Starting_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start NTRIP RTK.
        /// </summary>
        public static string StartNtripRtk {
            get {
                return ResourceManager.GetString("StartNtripRtk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Static Hold.
        /// </summary>
        public static string StaticHold {
            get {
                return ResourceManager.GetString("StaticHold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uses stationary coordinates if unit moves 1m or less, activating moving mode with gradual exit. Ideal for stationary reference positions and occasional use..
        /// </summary>
        public static string StaticHoldDescription {
            get {
                return ResourceManager.GetString("StaticHoldDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Static Hold Distance.
        /// </summary>
        public static string StaticHoldDistance {
            get {
                return ResourceManager.GetString("StaticHoldDistance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configures the distance threshold for the Static Hold filtering algorithm..
        /// </summary>
        public static string StaticHoldDistanceDescription {
            get {
                return ResourceManager.GetString("StaticHoldDistanceDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Static Hold Threshold.
        /// </summary>
        public static string StaticHoldThreshold {
            get {
                return ResourceManager.GetString("StaticHoldThreshold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configures the Position Dilution of Precision (PDOP) threshold for the Static Hold filtering algorithm..
        /// </summary>
        public static string StaticHoldThresholdDescription {
            get {
                return ResourceManager.GetString("StaticHoldThresholdDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stationary.
        /// </summary>
        public static string Stationary {
            get {
                return ResourceManager.GetString("Stationary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Position hold all the time.
        ///NOTE: May not work in heavy multipath environments..
        /// </summary>
        public static string StationaryDescription {
            get {
                return ResourceManager.GetString("StationaryDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stop NTRIP RTK.
        /// </summary>
        public static string StopNtripRtk {
            get {
                return ResourceManager.GetString("StopNtripRtk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sure-Track.
        /// </summary>
        public static string SureTrack {
            get {
                return ResourceManager.GetString("SureTrack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Holds position steady until there&apos;s strong indication the unit is moving, then gradually releases. Use for situations where enhanced position stability with confident movement activation is required..
        /// </summary>
        public static string SureTrackDescription {
            get {
                return ResourceManager.GetString("SureTrackDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The minimum distance cannot be negative..
        /// </summary>
        public static string TheMinimumDistanceCannotBeNegative {
            get {
                return ResourceManager.GetString("TheMinimumDistanceCannotBeNegative", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The PDOP threshold cannot be negative..
        /// </summary>
        public static string ThePdopThresholdCannotBeNegative {
            get {
                return ResourceManager.GetString("ThePdopThresholdCannotBeNegative", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tunnel Mode.
        /// </summary>
        public static string TunnelMode {
            get {
                return ResourceManager.GetString("TunnelMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allows a continuous position output while in tunnel by using inertial navigation system (INS)..
        /// </summary>
        public static string TunnelModeDescription {
            get {
                return ResourceManager.GetString("TunnelModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Special Text..
        /// </summary>
        public static string TXTNmeaDescription {
            get {
                return ResourceManager.GetString("TXTNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit.
        /// </summary>
        public static string Unit {
            get {
                return ResourceManager.GetString("Unit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown.
        /// </summary>
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update Configuration.
        /// </summary>
        public static string UpdateConfigurationWarning {
            get {
                return ResourceManager.GetString("UpdateConfigurationWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update Rate.
        /// </summary>
        public static string UpdateRate {
            get {
                return ResourceManager.GetString("UpdateRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update rate is changed to {0}..
        /// </summary>
        public static string UpdateRateChanged {
            get {
                return ResourceManager.GetString("UpdateRateChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update rate of the GNSS receiver, in Hz..
        /// </summary>
        public static string UpdateRateDescription {
            get {
                return ResourceManager.GetString("UpdateRateDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to USB.
        /// </summary>
        public static string USB {
            get {
                return ResourceManager.GetString("USB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Username.
        /// </summary>
        public static string UsernameCap {
            get {
                return ResourceManager.GetString("UsernameCap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vector Track &amp; Ground Speed..
        /// </summary>
        public static string VTGNmeaDescription {
            get {
                return ResourceManager.GetString("VTGNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This option allows you to be able to use SBAS corrections broadcast by the WAAS system.
        ///WAAS broadcasts L1 SBAS corrections for the United States..
        /// </summary>
        public static string WAASDescription {
            get {
                return ResourceManager.GetString("WAASDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yards.
        /// </summary>
        public static string Yards {
            get {
                return ResourceManager.GetString("Yards", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time &amp; Date..
        /// </summary>
        public static string ZDANmeaDescription {
            get {
                return ResourceManager.GetString("ZDANmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto.
        /// </summary>
        public static string CoordSystem_Auto {
            get {
                return ResourceManager.GetString("CoordSystem_Auto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UTM.
        /// </summary>
        public static string CoordSystem_Utm {
            get {
                return ResourceManager.GetString("CoordSystem_Utm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Other.
        /// </summary>
        public static string CoordSystem_Other {
            get {
                return ResourceManager.GetString("CoordSystem_Other", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disabled.
        /// </summary>
        public static string BatteryReportRate_Disabled {
            get {
                return ResourceManager.GetString("BatteryReportRate_Disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 second.
        /// </summary>
        public static string BatteryReportRate_OneSecond {
            get {
                return ResourceManager.GetString("BatteryReportRate_OneSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2 seconds.
        /// </summary>
        public static string BatteryReportRate_TwoSeconds {
            get {
                return ResourceManager.GetString("BatteryReportRate_TwoSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 5 seconds.
        /// </summary>
        public static string BatteryReportRate_FiveSeconds {
            get {
                return ResourceManager.GetString("BatteryReportRate_FiveSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10 seconds.
        /// </summary>
        public static string BatteryReportRate_TenSeconds {
            get {
                return ResourceManager.GetString("BatteryReportRate_TenSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 30 seconds.
        /// </summary>
        public static string BatteryReportRate_ThirtySeconds {
            get {
                return ResourceManager.GetString("BatteryReportRate_ThirtySeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 minute.
        /// </summary>
        public static string BatteryReportRate_OneMinute {
            get {
                return ResourceManager.GetString("BatteryReportRate_OneMinute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Northing and Easting standard deviation in STAT:POS..
        /// </summary>
        public static string Bin35Description {
            get {
                return ResourceManager.GetString("Bin35Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report estimated Northing, Easting and Ellipsoid Height standard deviation (if available).
        ///The receiver reports NAV:POS_SD at the specific rate and the MIF output buffer must have space for a full message every interval..
        /// </summary>
        public static string Bin36Description {
            get {
                return ResourceManager.GetString("Bin36Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Heading calculated in peer-to-peer rover and rover and base modes using carrier phase measurements only after R1.
        ///Base and Rover receivers can obtain RTK heading messages by connecting Internet radios to the Remote In/Out ports on their B650 Interface module..
        /// </summary>
        public static string Bin93Description {
            get {
                return ResourceManager.GetString("Bin93Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Heading calculated in peer-to-peer rover and rover and base modes using carrier phase measurements only. Since the solution is carrier phase only, the number of solutions is restricted to release 1. The receiver can output this solution only when not in calibration mode..
        /// </summary>
        public static string Bin94Description {
            get {
                return ResourceManager.GetString("Bin94Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change the baud rate of the receivers serial port (1 or 2) to 9600, 19 200, 38 400, 57 600, or 115 200 bps..
        /// </summary>
        public static string BaudRate_ChangeDescription {
            get {
                return ResourceManager.GetString("BaudRate_ChangeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bluetooth Modem Firmware.
        /// </summary>
        public static string FirmwareUpdate_BluetoothFirmware {
            get {
                return ResourceManager.GetString("FirmwareUpdate_BluetoothFirmware", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update your receiver&apos;s interface with latest software available.
        ///Update your background and Bluetooth firmware if applicable. Current versions are displayed below and available updates are based on Internet connectivity..
        /// </summary>
        public static string FirmwareUpdate_Description {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current version: {0}.
        /// </summary>
        public static string FirmwareUpdate_CurrentVersion {
            get {
                return ResourceManager.GetString("FirmwareUpdate_CurrentVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update.
        /// </summary>
        public static string FirmwareUpdate_Update {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Update", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update Firmware.
        /// </summary>
        public static string FirmwareUpdate_UpdateFirmware {
            get {
                return ResourceManager.GetString("FirmwareUpdate_UpdateFirmware", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update the firmware of the receiver.
        ///The updater will attempt to automatically reconnect once the receiver has completed rebooting after a successful update..
        /// </summary>
        public static string FirmwareUpdate_UpdateFirmwareAction {
            get {
                return ResourceManager.GetString("FirmwareUpdate_UpdateFirmwareAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to It may take several minutes for this operation to complete. Do not attempt to interrupt the process..
        /// </summary>
        public static string FirmwareUpdate_ConfirmMessage {
            get {
                return ResourceManager.GetString("FirmwareUpdate_ConfirmMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to From File.
        /// </summary>
        public static string FirmwareUpdate_FromFile {
            get {
                return ResourceManager.GetString("FirmwareUpdate_FromFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You must first connect to your receiver&apos;s USB port to enable updating..
        /// </summary>
        public static string FirmwareUpdate_ConnectViaUsb {
            get {
                return ResourceManager.GetString("FirmwareUpdate_ConnectViaUsb", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Troubleshooting.
        /// </summary>
        public static string FirmwareUpdate_Troubleshoot {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Troubleshoot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Version Detected.
        /// </summary>
        public static string FirmwareUpdate_VersionError {
            get {
                return ResourceManager.GetString("FirmwareUpdate_VersionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} update available.
        /// </summary>
        public static string FirmwareUpdate_AvailableFormat {
            get {
                return ResourceManager.GetString("FirmwareUpdate_AvailableFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No updates available.
        /// </summary>
        public static string FirmwareUpdate_NoUpdate {
            get {
                return ResourceManager.GetString("FirmwareUpdate_NoUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Applying configuration...
        /// </summary>
        public static string FirmwareUpdate_Configuring {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Configuring", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} firmware... {1:P0}.
        /// </summary>
        public static string FirmwareUpdate_InstallingProgressFormat {
            get {
                return ResourceManager.GetString("FirmwareUpdate_InstallingProgressFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Installing...
        /// </summary>
        public static string FirmwareUpdate_Installing {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Installing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Getting Version.
        /// </summary>
        public static string FirmwareUpdate_GettingVersion {
            get {
                return ResourceManager.GetString("FirmwareUpdate_GettingVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preparing Update....
        /// </summary>
        public static string FirmwareUpdate_Preparing {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Preparing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update completed.
        /// </summary>
        public static string FirmwareUpdate_Complete {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Complete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This file is not compatible with your receiver..
        /// </summary>
        public static string FirmwareUpdate_Incompatible {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Incompatible", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Network connection unavailable for firmware update..
        /// </summary>
        public static string FirmwareUpdate_NetworkError {
            get {
                return ResourceManager.GetString("FirmwareUpdate_NetworkError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to reboot receiver..
        /// </summary>
        public static string FirmwareUpdate_FailedReboot {
            get {
                return ResourceManager.GetString("FirmwareUpdate_FailedReboot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to update firmware. Contact Hemisphere technical support..
        /// </summary>
        public static string FirmwareUpdate_Failed {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Failed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Available Activations.
        /// </summary>
        public static string Subscription_AvailableActivations {
            get {
                return ResourceManager.GetString("Subscription_AvailableActivations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Displays features currently available for activation on your receiver..
        /// </summary>
        public static string Subscription_AvailableDescription {
            get {
                return ResourceManager.GetString("Subscription_AvailableDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Available Features.
        /// </summary>
        public static string Subscription_FeatureDescriptionFormat {
            get {
                return ResourceManager.GetString("Subscription_FeatureDescriptionFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generate Unlock Code Request.
        /// </summary>
        public static string Subscription_GenerateRequest {
            get {
                return ResourceManager.GetString("Subscription_GenerateRequest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request Unlock Code. ESN: {0}.
        /// </summary>
        public static string Subscription_EmailSubjectFormat {
            get {
                return ResourceManager.GetString("Subscription_EmailSubjectFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upgrade Your Geode&apos;s Performance.
        /// </summary>
        public static string Upgrade_Geode {
            get {
                return ResourceManager.GetString("Upgrade_Geode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Users wishing to upgrade their Geodes performance level (via., BT-53I to BT53H) must use the Geode&apos;s Subscription Service Manager to view available upgrades..
        /// </summary>
        public static string Upgrade_Description {
            get {
                return ResourceManager.GetString("Upgrade_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View.
        /// </summary>
        public static string Upgrade_ViewFeatures {
            get {
                return ResourceManager.GetString("Upgrade_ViewFeatures", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Heading: calculated heading with pitch and roll when using a Titan INS. Transmission rate will be limited to GNSS output rate..
        /// </summary>
        public static string RD1NmeaDescription {
            get {
                return ResourceManager.GetString("RD1NmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RTCM.
        /// </summary>
        public static string CorrectionSource_RTCM {
            get {
                return ResourceManager.GetString("CorrectionSource_RTCM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RTK.
        /// </summary>
        public static string CorrectionSource_RTK {
            get {
                return ResourceManager.GetString("CorrectionSource_RTK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Atlas.
        /// </summary>
        public static string CorrectionSource_Atlas {
            get {
                return ResourceManager.GetString("CorrectionSource_Atlas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BeiDou.
        /// </summary>
        public static string CorrectionSource_BeiDou {
            get {
                return ResourceManager.GetString("CorrectionSource_BeiDou", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto.
        /// </summary>
        public static string CorrectionSource_Auto {
            get {
                return ResourceManager.GetString("CorrectionSource_Auto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Correction Source Changed.
        /// </summary>
        public static string CorrectionSourceChanged_Title {
            get {
                return ResourceManager.GetString("CorrectionSourceChanged_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} Correction Source Changed..
        /// </summary>
        public static string CorrectionSourceChanged_MessageFormat {
            get {
                return ResourceManager.GetString("CorrectionSourceChanged_MessageFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Apply Unlock Code.
        /// </summary>
        public static string ApplyUnlockCode {
            get {
                return ResourceManager.GetString("ApplyUnlockCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use this tab to apply codes to unlock new features. Once a code is applied successfully, check box next to desired feature to activate..
        /// </summary>
        public static string ApplyUnlockCode_Description {
            get {
                return ResourceManager.GetString("ApplyUnlockCode_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Code to Apply.
        /// </summary>
        public static string ApplyUnlockCode_CodeToApply {
            get {
                return ResourceManager.GetString("ApplyUnlockCode_CodeToApply", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter 16 alpha-numeric code here....
        /// </summary>
        public static string ApplyUnlockCode_EnterCode {
            get {
                return ResourceManager.GetString("ApplyUnlockCode_EnterCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Active Subscriptions.
        /// </summary>
        public static string Subscription_ActiveTitle {
            get {
                return ResourceManager.GetString("Subscription_ActiveTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This tab displays the feature subscriptions currently active on your receiver..
        /// </summary>
        public static string Subscription_ActiveDescription {
            get {
                return ResourceManager.GetString("Subscription_ActiveDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Active Subscription.
        /// </summary>
        public static string Subscription_Active {
            get {
                return ResourceManager.GetString("Subscription_Active", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Active Subscription On Receiver.
        /// </summary>
        public static string Subscription_ActiveOnReceiver {
            get {
                return ResourceManager.GetString("Subscription_ActiveOnReceiver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Expiration.
        /// </summary>
        public static string Subscription_Expiration {
            get {
                return ResourceManager.GetString("Subscription_Expiration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Displays the expiration dates for any subscriptions acutally activated on this receiver. Otherwise shows No Expiration for factory feature activations..
        /// </summary>
        public static string Subscription_ExpirationDescription {
            get {
                return ResourceManager.GetString("Subscription_ExpirationDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ESN.
        /// </summary>
        public static string Subscription_ESN {
            get {
                return ResourceManager.GetString("Subscription_ESN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Displays the 9-digit alpha-numeric Electronic Serial Number (ESN) uniquely assigned to each receiver..
        /// </summary>
        public static string Subscription_ESNDescription {
            get {
                return ResourceManager.GetString("Subscription_ESNDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Expired on.
        /// </summary>
        public static string Subscription_ExpiredOn {
            get {
                return ResourceManager.GetString("Subscription_ExpiredOn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Will expire on.
        /// </summary>
        public static string Subscription_WillExpire {
            get {
                return ResourceManager.GetString("Subscription_WillExpire", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your atlas subscription expired on {0} and needs to be renewed. Please contact your Dealer to have your subscriptions updated..
        /// </summary>
        public static string Atlas_ExpiredMessageFormat {
            get {
                return ResourceManager.GetString("Atlas_ExpiredMessageFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Atlas Subscription Has Expired.
        /// </summary>
        public static string Atlas_ExpiredTitle {
            get {
                return ResourceManager.GetString("Atlas_ExpiredTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your atlas subscription expires on {0} and will need to be renewed on this date. Contact your Dealer to have your subscriptions updated..
        /// </summary>
        public static string Atlas_ExpiresMessageFormat {
            get {
                return ResourceManager.GetString("Atlas_ExpiresMessageFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your atlas subscription expires in {0} days and will need to be renewed on this date. Contact your Dealer to have your subscriptions updated..
        /// </summary>
        public static string Atlas_ExpiresDaysFormat {
            get {
                return ResourceManager.GetString("Atlas_ExpiresDaysFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to next week.
        /// </summary>
        public static string Atlas_ExpiresNextWeek {
            get {
                return ResourceManager.GetString("Atlas_ExpiresNextWeek", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to in 2 weeks.
        /// </summary>
        public static string Atlas_ExpiresIn2Weeks {
            get {
                return ResourceManager.GetString("Atlas_ExpiresIn2Weeks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to next month.
        /// </summary>
        public static string Atlas_ExpiresNextMonth {
            get {
                return ResourceManager.GetString("Atlas_ExpiresNextMonth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Galileo.
        /// </summary>
        public static string Galileo {
            get {
                return ResourceManager.GetString("Galileo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BeiDou Navigation Satellite System (BDS)..
        /// </summary>
        public static string BeiDou {
            get {
                return ResourceManager.GetString("BeiDou", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Indian Regional Navigation (IRNSS)..
        /// </summary>
        public static string IMES {
            get {
                return ResourceManager.GetString("IMES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quasi-Zenith Satellite System (QZSS)..
        /// </summary>
        public static string QZSS {
            get {
                return ResourceManager.GetString("QZSS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Global satellite-based navigation system and GNSS constellation..
        /// </summary>
        public static string GalileoDescription {
            get {
                return ResourceManager.GetString("GalileoDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BeiDou Navigation Satellite System (BDS).
        ///Provides last position and thus Time to First Fix (TTFF)..
        /// </summary>
        public static string BeiDouDescription {
            get {
                return ResourceManager.GetString("BeiDouDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Indian Regional Navigation (IRNSS).
        ///Provides last position and thus Time to First Fix (TTFF)..
        /// </summary>
        public static string IMESDescription {
            get {
                return ResourceManager.GetString("IMESDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quasi-Zenith Satellite System (QZSS).
        ///Provides last position and thus Time to First Fix (TTFF)..
        /// </summary>
        public static string QZSSDescription {
            get {
                return ResourceManager.GetString("QZSSDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SBAS satellites generate an integrity data report and can use that data to ensure the satellite is working well instead of using it.
        ///LGF only uses fault-free satellites. When integrity issues are present, the valid satellite options is capped..
        /// </summary>
        public static string SbasIntegrity {
            get {
                return ResourceManager.GetString("SbasIntegrity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use LGF (less forward error correction (FEC) data.
        ///This is test mode.
        ///SBAS messages are not processed..
        /// </summary>
        public static string SbasIntegrityDescription {
            get {
                return ResourceManager.GetString("SbasIntegrityDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Track smoothed (Dual Frequency Output)..
        /// </summary>
        public static string VLWNmeaDescription {
            get {
                return ResourceManager.GetString("VLWNmeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sea.
        /// </summary>
        public static string Sea {
            get {
                return ResourceManager.GetString("Sea", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Air 1G.
        /// </summary>
        public static string Air1G {
            get {
                return ResourceManager.GetString("Air1G", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Air 2G.
        /// </summary>
        public static string Air2G {
            get {
                return ResourceManager.GetString("Air2G", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Air 4G.
        /// </summary>
        public static string Air4G {
            get {
                return ResourceManager.GetString("Air4G", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sea state up to 1G..
        /// </summary>
        public static string SeaDescription {
            get {
                return ResourceManager.GetString("SeaDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gs does not exceed 1G.
        ///Note: Limits max acceleration to 1G. Maximum alpha is 40 Deg./s2. Maximum jerk 3.0 Gs/s..
        /// </summary>
        public static string Airborne1GDescription {
            get {
                return ResourceManager.GetString("Airborne1GDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gs does not exceed 2G.
        ///Note: Limits max acceleration to 2G. Maximum alpha is 80 Deg./s2. Maximum jerk 6.0 Gs/s..
        /// </summary>
        public static string Airborne2GDescription {
            get {
                return ResourceManager.GetString("Airborne2GDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gs does not exceed 4G.
        ///Note: Limits max acceleration to 4G. Maximum alpha is 160 Deg./s2. Maximum jerk 9.0 Gs/s..
        /// </summary>
        public static string Airborne4GDescription {
            get {
                return ResourceManager.GetString("Airborne4GDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to High Precision.
        /// </summary>
        public static string NmeaPrecision_HighPrecision {
            get {
                return ResourceManager.GetString("NmeaPrecision_HighPrecision", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Standard.
        /// </summary>
        public static string NmeaPrecision_Standard {
            get {
                return ResourceManager.GetString("NmeaPrecision_Standard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compatibility.
        /// </summary>
        public static string NmeaPrecision_Compatibility {
            get {
                return ResourceManager.GetString("NmeaPrecision_Compatibility", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Test Mode.
        /// </summary>
        public static string SbasSettings_UseTestMode {
            get {
                return ResourceManager.GetString("SbasSettings_UseTestMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SBAS Ranging.
        /// </summary>
        public static string SbasSettings_Ranging {
            get {
                return ResourceManager.GetString("SbasSettings_Ranging", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LGF (SBAS Integrity).
        /// </summary>
        public static string SbasSettings_Integrity {
            get {
                return ResourceManager.GetString("SbasSettings_Integrity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This is an advanced user test mode..
        /// </summary>
        public static string SbasSettings_UseTestModeDescription {
            get {
                return ResourceManager.GetString("SbasSettings_UseTestModeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The NAV engine will use corrections broadcast by SBAS satellite and thus improved overall accuracy..
        /// </summary>
        public static string SbasSettings_RangingDescription {
            get {
                return ResourceManager.GetString("SbasSettings_RangingDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checks the differential SBAS messages to verify the differential correction provided by the satellite is accurate. If SBAS messages are not available, DRMS test is executed to ensure the GNSS solution is within limits. Unit must be placed in open sky for this to work..
        /// </summary>
        public static string SbasSettings_IntegrityDescription {
            get {
                return ResourceManager.GetString("SbasSettings_IntegrityDescription", resourceCulture);
            }
        }
    }
}
