/*
 * Wraps the engine's variable getters in Try-style methods that report success through the return
 * value.
 */
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public static class EngineExtensions
    {
        public static bool TryGetNumericVariable(this IEngine engine, string variableName, out long value)
        {
            // Returns false with a zero value when the engine cannot supply the variable.
            try
            {
                value = engine.GetVariableNumeric(variableName);
                return true;
            }
            catch (Exception)
            {
                value = 0;
                return false;
            }
        }

        public static bool TryGetStringVariable(this IEngine engine, string variableName, out string value)
        {
            value = engine.GetVariableString(variableName);

            // A null or empty string is treated as missing, and value is then reset to
            // string.Empty, so callers never receive null from this method.
            if (!string.IsNullOrEmpty(value))
                return true;

            value = string.Empty;
            return false;
        }

        public static bool TryGetVersionVariable(this IEngine engine, string variableName, out Version value)
        {
            var result = engine.GetVariableVersion(variableName);

            // The engine's text is parsed with Version.TryParse: for example, "1.2.3" yields
            // version 1.2.3 and returns true, while text that does not parse leaves value null and
            // returns false.
            if (Version.TryParse(result, out value))
                return true;

            value = null;
            return false;
        }
    }
}
