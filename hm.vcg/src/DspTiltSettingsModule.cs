/*
 * Keeps the tilt (alignment) coefficients of the connected DSP module in step with the chassis
 * settings file, an optional shadow settings file and per-serial-number backup files. The
 * constructor registers chassis and module tilt command sets addressed to the gateway node, and
 * the eight weight properties live in the base class's value store. ValidateTiltCalibrations reads
 * the settings files, handles a one-shot reset or restore-from-backup request, then compares
 * calibration statuses to decide between reporting errors, pushing saved coefficients to the
 * module, or writing a backup. Every restore path here ends in RestoreLocalCoefficients, which
 * copies weights into the properties and then calls ChassisTiltCommands.SaveAll.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;
using ErrorEventArgs = ELBELIA.Devices.ErrorEventArgs;

namespace ELBELIA.Devices.VCG
{
    public class DspTiltSettingsModule : VCGModule
    {
        /// <summary>
        /// Both command sets get the same gatewayNodeId as receiver; only the two boolean flags are
        /// registered as settings here.
        /// </summary>
        public DspTiltSettingsModule(IVCGDevice parent, byte gatewayNodeId, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(parent, nameof(DspTiltSettingsModule), loggerFactory)
        {
            H2 = parent;
            ChassisTiltCommands = CommandRegistry.RegisterCommand(new DspChassisTiltCommands(this, parent, loggerFactory) { ReceiverNodeId = gatewayNodeId });
            ModuleTiltCommands = CommandRegistry.RegisterCommand(new DspModuleTiltCommands(this, parent, loggerFactory) { ReceiverNodeId = gatewayNodeId });


            RegisterSetting<bool>(nameof(ResetChassisDspCoefficientsOnEnable));
            RegisterSetting<bool>(nameof(RestoreChassisDspCoefficientsFromBackupOnEnable));
        }

        public DspChassisTiltCommands ChassisTiltCommands{get;}
        /// <summary>
        /// Used to name backup files, so a null or padded serial number changes the file name that
        /// is searched for and written.
        /// </summary>
        public string DspSerialNumber => H2.DspModule.ModuleInfo.SerialNumber;
        /// <summary>
        /// Plain flag with no backing setting; SaveSettingsCore persists nothing unless it is true.
        /// </summary>
        public bool EnableTiltSettingSave { get; set; }
        public IVCGDevice H2 { get; }
        public override bool IsEnabled => H2.IsEnabled;

        public DspModuleTiltCommands ModuleTiltCommands{get;}
        /// <summary>
        /// The four plot and four test weights are kept in the base value store under their
        /// property names; RestoreLocalCoefficients writes all eight before sending them with
        /// SaveAll.
        /// </summary>
        public double PlotWeightA
        {
            get { return GetValue<double>(nameof(PlotWeightA)); }
            set { SetValue<double>(value, nameof(PlotWeightA)); }
        }
        public double PlotWeightB
        {
            get { return GetValue<double>(nameof(PlotWeightB)); }
            set { SetValue<double>(value, nameof(PlotWeightB)); }
        }
        public double PlotWeightC
        {
            get { return GetValue<double>(nameof(PlotWeightC)); }
            set { SetValue<double>(value, nameof(PlotWeightC)); }
        }
        public double PlotWeightD
        {
            get { return GetValue<double>(nameof(PlotWeightD)); }
            set { SetValue<double>(value, nameof(PlotWeightD)); }
        }

        /// <summary>
        /// ValidateTiltCalibrations reads this flag and the next one from the deserialized chassis
        /// settings through GetFromSettings, not through these properties.
        /// </summary>
        public bool ResetChassisDspCoefficientsOnEnable
        {
            get { return GetValue<bool>(nameof(ResetChassisDspCoefficientsOnEnable)); }
            set { SetValue<bool>(value, nameof(ResetChassisDspCoefficientsOnEnable)); }
        }
        public bool RestoreChassisDspCoefficientsFromBackupOnEnable
        {
            get { return GetValue<bool>(nameof(RestoreChassisDspCoefficientsFromBackupOnEnable)); }
            set { SetValue<bool>(value, nameof(RestoreChassisDspCoefficientsFromBackupOnEnable)); }
        }
        public string SettingsRoot => H2.SettingsRoot;



        public double TestWeightA
        {
            get { return GetValue<double>(nameof(TestWeightA)); }
            set { SetValue<double>(value, nameof(TestWeightA)); }
        }
        public double TestWeightB
        {
            get { return GetValue<double>(nameof(TestWeightB)); }
            set { SetValue<double>(value, nameof(TestWeightB)); }
        }
        public double TestWeightC
        {
            get { return GetValue<double>(nameof(TestWeightC)); }
            set { SetValue<double>(value, nameof(TestWeightC)); }
        }
        public double TestWeightD
        {
            get { return GetValue<double>(nameof(TestWeightD)); }
            set { SetValue<double>(value, nameof(TestWeightD)); }
        }

        /// <summary>
        /// Decision order: reset request, then restore-from-backup request, then the module's M
        /// status check, then a missing-local case, then the three-way comparison of local, shadow
        /// and module P/T calibration.
        /// </summary>
        public async Task ValidateTiltCalibrations()
        {
            // Shadow settings file in SettingsRoot; it is read here if present and written by the
            // reset branch.
            var settingsPath = Path.Combine(SettingsRoot, @"H2Settings.xml.sdw");
            var chassisSettingsPath = H2.SettingsFilepath;
            H2Settings h2CSettings = null;
            H2Settings h2tpSettings = null;

            Logger.LogInformation("Validating dsp coefficients (tilt settings)");
            try
            {

                // If the chassis file is missing, the FileNotFoundException skips the shadow read
                // too, so both settings objects stay null.
                h2CSettings = H2Settings.Deserialize(File.ReadAllText(chassisSettingsPath), LoggerFactory.CreateLogger<H2Settings>());
                if (File.Exists(settingsPath))
                {
                    Logger.LogInformation("Temporary Settings file exists.");
                    h2tpSettings = H2Settings.Deserialize(File.ReadAllText(settingsPath), LoggerFactory.CreateLogger<H2Settings>());

                }
            }
            catch (FileNotFoundException)
            {
                Logger.LogInformation("No local H2 settings file exists");
            }
            catch (DirectoryNotFoundException ex)
            {
                // After creating the missing directory, execution continues with both settings
                // null; it returns only when no directory name can be derived.
                var dir = Path.GetDirectoryName(chassisSettingsPath);
                Logger.LogWarning("Missing settings directory {0}", dir);
                Logger.LogWarning(ex.Message);
                if (dir is null)
                    return;
                Directory.CreateDirectory(dir);
            }
            DspTiltSettings localTiltSettings = null;
            // Stays null whenever the chassis file could not be read, which sends flow into the
            // missing-local branch below.
            if (h2CSettings != null)
                localTiltSettings = h2CSettings.DspTiltSettings;


            if (h2CSettings is not null)
            {

                // A reset request takes priority over a restore-from-backup request; both are only
                // honoured when the chassis file was read.
                if (GetFromSettings<bool>(h2CSettings, nameof(ResetChassisDspCoefficientsOnEnable)))
                {
                    //set coefficients to identity

                    Logger.LogInformation($"Reseting Chassis Coefficients via request from h2Gateway Settings '{nameof(ResetChassisDspCoefficientsOnEnable)}'.");

                    // Identity coefficients: weight A is 1 and B to D are 0 for both plot and test
                    // sets.
                    var resetCoefficients = new DspTiltSettings
                    {
                        PlotWeightA = 1,
                        PlotWeightB = 0,
                        PlotWeightC = 0,
                        PlotWeightD = 0,
                        TestWeightA = 1,
                        TestWeightB = 0,
                        TestWeightC = 0,
                        TestWeightD = 0,
                    };
                    await RestoreLocalCoefficients(resetCoefficients);
                    
                    NotifyWarningOccurred(new WarningEventArgs(Properties.Resources.DspTiltSettingsModule_ValidateTiltCalibrations_DSP_Module_Chassis_Coefficients_were_reset_to_default_));
                    
                    // The flag is cleared only in the in-memory settings, and those settings are
                    // written to the shadow path rather than to chassisSettingsPath.
                    h2CSettings.Set(ModuleName, "ResetChassisDspCoefficientsOnEnable", false.ToString());

                    //Force save
                    Logger.LogInformation("Creating shadow settings file from previous settings. '{0}'", settingsPath);
                    H2Settings.Serialize(settingsPath, h2CSettings);
                    // Returning here skips all calibration checks and backups for this run.
                    return;
                }
                else if (GetFromSettings<bool>(h2CSettings, nameof(RestoreChassisDspCoefficientsFromBackupOnEnable)))
                {
                    // A missing backup file stops validation; after a successful restore, checks
                    // continue and dspTilt below is read after the push.
                    if (!await RestoreLocalCoefficientsFromBackup())
                    {
                        return;
                    }
                }
            }

            bool hasH2Tp = false;
            if (h2tpSettings is not null)
            {
                // The shadow file counts only when both its T and P statuses are Calibrated.
                hasH2Tp = h2tpSettings.DspTiltSettings.TCalibrationStatus == CalibrationStatus.Calibrated && h2tpSettings.DspTiltSettings.PCalibrationStatus == CalibrationStatus.Calibrated;
            }


            var dspTilt = DspTiltSettings.GetDspTiltSettings(this, LoggerFactory);

            // Alignment data is treated as calibrated only when both P and T statuses are
            // Calibrated; the M status is checked separately.
            var dspAlignmentCalibrationData = dspTilt.PCalibrationStatus == CalibrationStatus.Calibrated && dspTilt.TCalibrationStatus == CalibrationStatus.Calibrated;

            // An uncalibrated M status only raises an error and a warning; it does not stop the
            // remaining checks.
            if (dspTilt.MCalibrationStatus != CalibrationStatus.Calibrated)
            {
                Logger.LogError("DSP module coefficients are not valid. Module is not calibrated.");
                RaiseErrorOccurred(new ErrorEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_ValidateTiltCalibrations_Connected_DSP_module__m__coefficients_are_not_calibrated__Contact_technical_support_)
                {
                    CanRetry = false,
                });
                RaiseWarningOccurred(new WarningEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_ValidateTiltCalibrations_Connected_DSP_module__m__coefficients_are_not_calibrated__Contact_technical_support_));

            }

            // Without local settings, the module's coefficients are never overwritten: it is
            // either backed up when calibrated or reported, and the method returns.
            if (localTiltSettings == null)
            {
                //if local does not exist check if the module is calibrated and if so create local.
                if (dspAlignmentCalibrationData)
                {
                    Logger.LogInformation("local tilt settings do not exist and module is calibrated. Saving local and creating backup file.");
                    BackupTiltSettingsToFile(dspTilt);
                }
                else
                {
                    Logger.LogError("local alignment settings not valid and connected DSP module not calibrated.");
                    RaiseErrorOccurred(new ErrorEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_ValidateTiltCalibrations_Connected_DSP_module__tp__coefficients_are_not_calibrated__Contact_technical_support_)
                    {
                        CanRetry = false,
                    });
                    RaiseWarningOccurred(new WarningEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_ValidateTiltCalibrations_Connected_DSP_module__tp__coefficients_are_not_calibrated__Contact_technical_support_));

                }
                return;
            }

            var localDspAlignmentCalibrationData = localTiltSettings.PCalibrationStatus == CalibrationStatus.Calibrated && localTiltSettings.TCalibrationStatus == CalibrationStatus.Calibrated;

            //we want to restore only if the local setting is calibrated or from temp settings.
            if (!localDspAlignmentCalibrationData
                && !dspAlignmentCalibrationData
                && !hasH2Tp)
            {
                Logger.LogError("local alignment settings not valid and connected DSP module not calibrated.");
                RaiseErrorOccurred(new ErrorEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_ValidateTiltCalibrations_Connected_DSP_module_not_calibrated_and_saved_settings_are_not_valid__Contact_technical_support_)
                {
                    CanRetry = false,
                });
                RaiseWarningOccurred(new WarningEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_ValidateTiltCalibrations_Connected_DSP_module_not_calibrated_and_saved_settings_are_not_valid__Contact_technical_support_));
            }
            else if ((localDspAlignmentCalibrationData || hasH2Tp) && !dspAlignmentCalibrationData)
            {
                //calibrated but not restored.
                Logger.LogError("Restoring previous DSP alignment coefficients to un-calibrated DSP Module.");

                if (localDspAlignmentCalibrationData)
                {
                    Logger.LogInformation("Restoring coefficients from local settings.");
                    // h2CSettings is non-null here because localTiltSettings was taken from it.
                    await RestoreLocalCoefficients(h2CSettings.DspTiltSettings);
                }
                else
                {
                    Logger.LogInformation("Restoring coefficients from local temp settings.");
                    await RestoreLocalCoefficients(h2tpSettings.DspTiltSettings);
                }

                //get the new module's settings and save them and back up. since the dspTilt instance will not have the coefficients.
                var newDspTilt = DspTiltSettings.GetDspTiltSettings(this, LoggerFactory);
                RaiseWarningOccurred(new WarningEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_ValidateTiltCalibrations_Restoring_calibration_coefficients_to_new_DSP_Module_));
                BackupTiltSettingsToFile(newDspTilt);
            }
            else
            {
                //if local and dsp calibrated then backup the dsp coefs.
                if (localDspAlignmentCalibrationData)
                {
                    // The informational message is raised only when ChassisSettingsEqual returns
                    // false and a backup file was actually written.
                    var stateChange = DspTiltSettings.ChassisSettingsEqual(localTiltSettings, dspTilt);

                    var saved = BackupTiltSettingsToFile(dspTilt);

                    if (!stateChange && saved)
                    {
                        Logger.LogWarning("Backing up DSP module #{0} coefficients", DspSerialNumber);
                        RaiseWarningOccurred(new WarningEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_ValidateTiltCalibrations_DSP_module_coefficients_backup_created_successfully_)
                        {
                            Severity = Severity.Informational,
                        });
                    }
                }

            }
        }

        protected override Task SaveSettingsCore()
        {
            // When the flag is off the base save is skipped and an already completed task is
            // returned, so callers can still await it.
            if (EnableTiltSettingSave)
            {
                return base.SaveSettingsCore();
            }
            else
            {
                Logger.LogDebug("Tilt settings will not be saved because they have not been enabled");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Backups the tilt settings to file.
        /// </summary>
        /// <param name="settings">The settings state.</param>
        /// <returns>True if file was created according to the settings
        /// otherwise false.</returns>
        bool BackupTiltSettingsToFile(DspTiltSettings settings)
        {


            // Base name is SettingsRoot/dspAlignmentSetting_<trimmed serial>.xml, e.g. serial "
            // 1234 " gives dspAlignmentSetting_1234.xml; a null serial gives
            // dspAlignmentSetting_.xml.
            var path = Path.Combine(SettingsRoot, "dspAlignmentSetting");
            path += "_" + DspSerialNumber?.Trim() + ".xml";

            //Look for preexisting.
            bool backupCreated = false;
            int duplicateCount = 1;
            var backupFile = path;
            if (File.Exists(backupFile))
            {
                var oldBackupSettings = DspTiltSettings.Deserialize(backupFile);


                // Only the unsuffixed base file is compared; if == reports it equal, nothing is
                // written and false is returned.
                if (oldBackupSettings == settings)
                {
                    Logger.LogInformation("Backup alignment settings file already exists and equivalant. not saving.");
                    return false;
                }
                else
                {
                    Logger.LogWarning("Backup alignment settings file already exists and different. saving again.");
                }

                // Finds the first free suffix without overwriting anything: if _1234.xml and
                // _1234_(1).xml exist, the new file is _1234_(2).xml.
                while (File.Exists(backupFile))
                {
                    var dirname = Path.GetDirectoryName(path);

                    var fileName = Path.GetFileNameWithoutExtension(path);

                    var newname = Path.Combine(dirname, fileName);

                    backupFile = newname + $"_({duplicateCount})" + ".xml";

                    duplicateCount++;
                }
            }

            Logger.LogInformation("Creating backup alignment settings file at {0}", backupFile);

            // The method returns true once Serialize returns; false only comes from the equal case
            // above.
            DspTiltSettings.Serialize(backupFile, settings);
            backupCreated = true;

            return backupCreated;
        }

        async Task<bool> RestoreLocalCoefficientsFromBackup()
        {
            var didRestore = false;

            ////attempt to restore from file for the dsp
            ////so we don't have to init on every startup.

            var path = Path.Combine(SettingsRoot, "dspAlignmentSetting");
            // Only the unsuffixed base file is looked for, so numbered copies written by
            // BackupTiltSettingsToFile are never restored here.
            path += "_" + DspSerialNumber?.Trim() + ".xml";
            var backupFile = path;
            if (File.Exists(backupFile))
            {
                Logger.LogInformation("Found dsp tilt settings in backup file. '{0}'", backupFile);

                var dspTilt = DspTiltSettings.Deserialize(backupFile);

                Logger.LogInformation("Restoring dsp coefficients from file.");
                // The result is true only after the coefficients were pushed; a missing file
                // raises a warning and returns false.
                await RestoreLocalCoefficients(dspTilt);

                RaiseWarningOccurred(new WarningEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_RestoreLocalCoefficientsFromBackup_Restored_DSP_module_coefficients_from_backup_));

                didRestore = true;
            } else
            {
                Logger.LogWarning("Request to restore dsp alignment coefficients from backup failed. File not found. Ensure file with exact module serial # is present. in form: {Path}", backupFile);
                RaiseWarningOccurred(new WarningEventArgs(ELBELIA.Devices.Properties.Resource.H2Gateway_RestoreLocalCoefficientsFromBackup_Unable_to_restore_dsp_tilt_settings_from_backup__File_not_found__See_log_for_details_));
            }
            return didRestore;
        }

        /// <summary>
        /// Assigns all eight weights, then returns the SaveAll task, which callers await so the
        /// module is updated before they continue.
        /// </summary>
        Task RestoreLocalCoefficients(DspTiltSettings localTiltSettings)
        {

            PlotWeightA = localTiltSettings.PlotWeightA;
            PlotWeightB = localTiltSettings.PlotWeightB;
            PlotWeightC = localTiltSettings.PlotWeightC;
            PlotWeightD = localTiltSettings.PlotWeightD;

            TestWeightA = localTiltSettings.TestWeightA;
            TestWeightB = localTiltSettings.TestWeightB;
            TestWeightC = localTiltSettings.TestWeightC;
            TestWeightD = localTiltSettings.TestWeightD;

            //update gateway's dsp module.
            return ChassisTiltCommands.SaveAll();
        }
    }
}
