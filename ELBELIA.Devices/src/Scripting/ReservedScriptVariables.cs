/*
 * Fixed names for variables reserved by the scripting layer: attachment, device, grain gage,
 * logger, script host and settings.
 */
namespace ELBELIA.Devices.Scripting;

public static class ReservedScriptVariables
{
    public const string Attachment = "attachment";
    public const string Device = "device";
    public const string GrainGage = "grain_gage";
    public const string Logger = "logger";
    public const string ScriptHost = "script_host";
    public const string Settings = "settings";
}
