/*
 * Finds a named script in a scripts directory, restores it from a defaults directory when it is
 * missing, empty, an outdated default or fails content checks, and reports a
 * ScriptValidationResult. GetScript and GetScriptPath both delegate to GetScriptFileInfo, which
 * returns a (path, content, result) tuple and keeps only one part each. File-level checks go
 * through ScriptFilesValidator, which matches by hash against known defaults, while text-level
 * checks apply regex requirements. A built-in MustNotContain rule is created once in the
 * constructor and joined to every requirement set used.
 */
using ELBELIA.Devices.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptHelper
    {
        private readonly ScriptContentRequirements _defaultScriptContentRequirements;
        private readonly ILogger _logger;
        private readonly ScriptFilesValidator _validator;

        public ScriptHelper(ScriptFilesValidator validator, ILogger<ScriptHelper> logger)
        {
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _defaultScriptContentRequirements = new ScriptContentRequirements();
            // Any occurrence of FrontPanelHelper, ModuleHelper, ActuatorHelper, AnalogHelper,
            // BDSHelper, TareHelper or SerializeSettings in the text makes ValidateScriptText
            // return InvalidContent; a script calling "TareHelper.Zero()" would be archived and
            // replaced.
            _defaultScriptContentRequirements.AddMustNotContainItem(new ScriptContentRequirement(@"(FrontPanel|Module|Actuator|Analog|BDS|Tare)Helper|SerializeSettings", true));
        }

        /// <summary>
        /// Does nothing when the default file does not exist. Otherwise it creates the target
        /// directory if needed and overwrites any current copy. The read-only flag is cleared on
        /// the copy so that a later File.Copy with overwrite onto it, or a File.Move of it, is not
        /// refused.
        /// </summary>
        public void CopyDefaultFileToCurrent(string fileName, string defaultsDirectory, string currentDirectory)
        {
            var fullPath = Path.Combine(defaultsDirectory, fileName);

            if (File.Exists(fullPath))
            {
                var currentFullPath = Path.Combine(currentDirectory, fileName);

                if (!Directory.Exists(currentDirectory))
                {
                    Directory.CreateDirectory(currentDirectory);
                }

                File.Copy(fullPath, currentFullPath, true);

                if (File.Exists(currentFullPath))
                {
                    var currentFile = new FileInfo(currentFullPath);
                    currentFile.Attributes &= ~FileAttributes.ReadOnly;
                }
            }
        }

        /// <summary>
        /// Returns the content of the script on the given path or optionally it's default script.
        /// </summary>
        public string GetScript(string scriptName, string scriptsPath, string defaultsPath, bool allowMissing, out ScriptValidationResult validationResult, ScriptContentRequirements requirements = null)
        {
            // Discards the path and returns only the script text, which is null for every
            // non-Valid outcome except InvalidContent and MissingRequiredContent.
            var (_, script, result) = GetScriptFileInfo(scriptName, scriptsPath, defaultsPath, allowMissing, requirements);
            validationResult = result;
            return script;
        }

        /// <summary>
        /// Returns the path of the script on the given path or optionally it's default script.
        /// </summary>
        public string GetScriptPath(string scriptName, string scriptsPath, string defaultsPath, bool allowMissing, out ScriptValidationResult validationResult, ScriptContentRequirements requirements = null)
        {
            // Discards the text; the path is returned even when the file was missing or has just
            // been archived.
            var (path, script, result) = GetScriptFileInfo(scriptName, scriptsPath, defaultsPath, allowMissing, requirements);
            validationResult = result;
            return path;
        }

        /// <summary>
        /// Maps the validator's (isDefault, latest) pair: (true, true) gives Valid, (true, false)
        /// gives PreviousDefaultExists, and any pair with isDefault false gives ModifiedScript. The
        /// validator throws when the file does not exist, and it reports (true, true) when it has
        /// no default list.
        /// </summary>
        public ScriptValidationResult ValidateScriptFile(string scriptPath)
        {
            var (isDefault, latest) = _validator.ScriptIsDefault(scriptPath);

            if (isDefault && latest)
            {
                return ScriptValidationResult.Valid;
            }
            if (isDefault && !latest)
            {
                return ScriptValidationResult.PreviousDefaultExists;
            }

            return ScriptValidationResult.ModifiedScript;
        }

        /// <summary>
        /// MustNotContain is checked first, so a forbidden match returns InvalidContent even if
        /// required content is also absent. Requirements with a null or empty Regex are skipped. A
        /// missing MustContain pattern fails only when that requirement's AllowMissing is false.
        /// </summary>
        public ScriptValidationResult ValidateScriptText(string script, ScriptContentRequirements requirements)
        {
            foreach (var requirement in requirements.MustNotContain)
            {
                if (!string.IsNullOrEmpty(requirement.Regex))
                {
                    var regex = new Regex(requirement.Regex, RegexOptions.Compiled);
                    var match = regex.Match(script);

                    if (match.Success)
                    {
                        return ScriptValidationResult.InvalidContent;
                    }
                }
            }
            foreach (var contentRequirement in requirements.MustContain)
            {
                if (!string.IsNullOrEmpty(contentRequirement.Regex))
                {
                    var regex = new Regex(contentRequirement.Regex, RegexOptions.Compiled);
                    var match = regex.Match(script);

                    if (!match.Success && !contentRequirement.AllowMissing)
                    {
                        return ScriptValidationResult.MissingRequiredContent;
                    }
                }
            }

            return ScriptValidationResult.Valid;
        }

        /// <summary>
        /// Steps run in a fixed order: restore a missing file, check it against known defaults,
        /// read it, reject empty text, then apply the content rules. Each step can return early
        /// with its own result.
        /// </summary>
        private Tuple<string, string, ScriptValidationResult> GetScriptFileInfo(string scriptName, string scriptsPath, string defaultsPath, bool allowMissing, ScriptContentRequirements requirements = null)
        {
            var scriptPath = Path.Combine(scriptsPath, scriptName);

            // A restore is attempted only when the script is required; with allowMissing set, a
            // missing file is reported rather than restored.
            if (!File.Exists(scriptPath) && !allowMissing)
            {
                _logger.LogWarning("The script file {Path} did not exist, copied in default.", scriptPath);
                CopyDefaultFileToCurrent(scriptName, defaultsPath, scriptsPath);
            }

            // after defaults have been copied into the current directory, still can't find the script
            if (!File.Exists(scriptPath))
            {
                // Reaching here means no default existed to copy. Required scripts throw
                // MissingScriptException; optional ones return MissingScriptFile with null
                // content.
                if (!allowMissing)
                {
                    _logger.LogError(Resource.The_script_file__0__was_not_found_, scriptPath);
                    throw new MissingScriptException(string.Format(CultureInfo.InvariantCulture, Resource.The_script_file__0__was_not_found_, scriptPath));
                }

                _logger.LogInformation("Could not find script at path {Path}", scriptPath);
                return new Tuple<string, string, ScriptValidationResult>(scriptPath, null, ScriptValidationResult.MissingScriptFile);
            }

            ScriptValidationResult validationResult;

            // Any exception from the hash check, for example a hash too short for HashInt, is
            // logged and treated as Valid so the script still loads.
            try
            {
                // default validation
                validationResult = ValidateScriptFile(scriptPath);
            }
            catch (Exception ex)
            {
                // ignore the default validation results and just continue
                _logger.LogWarning("Validation failed on script {0}. {1}", scriptPath, ex.Message);
                validationResult = ScriptValidationResult.Valid;
            }

            // An unchanged older default is overwritten before the read below, so the text
            // returned is the newer default.
            if (validationResult == ScriptValidationResult.PreviousDefaultExists)
            {
                _logger.LogInformation("Auto update previous default script {Path}", scriptPath);
                CopyDefaultFileToCurrent(scriptName, defaultsPath, scriptsPath);
            }

            var script = File.ReadAllText(scriptPath);

            // check file has some content and contains a # character
            if (string.IsNullOrEmpty(script) || !script.Contains("#"))
            {
                // Text counts as empty when it is null, empty or has no '#' character at all. For
                // a required script the default is copied over it, but null content is returned
                // with EmptyContentReplaced rather than the new file's text.
                if (!allowMissing)
                {
                    CopyDefaultFileToCurrent(scriptName, defaultsPath, scriptsPath);
                    _logger.LogInformation("The script file {Path} was empty and replaced with default.", scriptPath);
                    return new Tuple<string, string, ScriptValidationResult>(scriptPath, null, ScriptValidationResult.EmptyContentReplaced);
                }

                _logger.LogInformation("The script file {Path} was empty.", scriptPath);
                return new Tuple<string, string, ScriptValidationResult>(scriptPath, null, ScriptValidationResult.EmptyContent);
            }

            // content requirements
            if (requirements != null)
            {
                // The defaults are added into the caller's own requirements object, so that object
                // still holds them after this call returns.
                requirements.AddMustContainItems(_defaultScriptContentRequirements.MustContain);
                requirements.AddMustNotContainItems(_defaultScriptContentRequirements.MustNotContain);
            }
            else
            {
                requirements = _defaultScriptContentRequirements;
            }

            // This replaces the file-level result, so ModifiedScript or PreviousDefaultExists is
            // never returned from this method.
            validationResult = ValidateScriptText(script, requirements);

            if (validationResult == ScriptValidationResult.InvalidContent)
            {
                // The rejected script goes to a minute-stamped folder under Old before the default
                // is copied in. File.Move does not overwrite, so a second archive of the same name
                // within one minute throws IOException.
                var oldPath = Path.Combine(scriptsPath, string.Format(CultureInfo.InvariantCulture, @"Old\{0}", DateTime.Now.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture)));

                if (!Directory.Exists(oldPath))
                {
                    Directory.CreateDirectory(oldPath);
                }

                var dest = Path.Combine(oldPath, scriptName);
                File.Move(scriptPath, dest);

                _logger.LogInformation("{Script} script archived due to invalid content and replaced with default.", scriptName);
                CopyDefaultFileToCurrent(scriptName, defaultsPath, scriptsPath);
                // The rejected text is returned, not the default that replaced it on disk.
                return new Tuple<string, string, ScriptValidationResult>(scriptPath, script, validationResult);
            }

            if (validationResult == ScriptValidationResult.MissingRequiredContent)
            {
                // Same archive-and-replace step as above, but into the archived folder and
                // triggered by a missing required pattern.
                var archivePath = Path.Combine(scriptsPath, string.Format(CultureInfo.InvariantCulture, @"archived\{0}", DateTime.Now.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture)));

                if (!Directory.Exists(archivePath))
                {
                    Directory.CreateDirectory(archivePath);
                }

                var dest = Path.Combine(archivePath, scriptName);
                File.Move(scriptPath, dest);

                _logger.LogInformation("{Script} script archived due to missing required content; replaced with default.", scriptName);
                CopyDefaultFileToCurrent(scriptName, defaultsPath, scriptsPath);
                return new Tuple<string, string, ScriptValidationResult>(scriptPath, script, validationResult);
            }

            if (!File.Exists(scriptPath) && !allowMissing)
            {
                _logger.LogError("The script file {Path} was not found.", scriptPath);
                throw new MissingScriptException(string.Format(CultureInfo.InvariantCulture, Resource.The_script_file__0__was_not_found_, scriptPath));
            }

            // Only text that met every content requirement reaches this point.
            return new Tuple<string, string, ScriptValidationResult>(scriptPath, script, ScriptValidationResult.Valid);
        }
    }
}
