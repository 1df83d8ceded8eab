/*
 * Immutable name-value pair for a script variable. A null or empty name and a null value each
 * throw ArgumentNullException, so both properties are always set.
 */
using System;
using System.ComponentModel;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptVariable
    {
        [Localizable(false)]
        public ScriptVariable(string variableName, object value)
        {
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentNullException(nameof(variableName));
            }

            VariableName = variableName;
            VariableObject = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string VariableName { get; }

        public object VariableObject { get; }
    }
}
