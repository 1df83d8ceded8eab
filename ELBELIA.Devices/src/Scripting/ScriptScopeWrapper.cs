using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Runtime;
using System;

namespace ELBELIA.Devices.Scripting
{
    /// <summary>
    /// Wraps a script scope and exposes only the common members so that this type can be shared
    /// across the BDS library.
    /// </summary>
    public class ScriptScopeWrapper
    {
        private readonly ScriptEngineWrapper _engineWraper;

        /// <summary>
        /// Internal so that scopes are only created alongside their engine wrapper within this
        /// assembly.
        /// </summary>
        internal ScriptScopeWrapper(ScriptEngineWrapper engineWraper, ScriptScope scope)
        {
            _engineWraper = engineWraper;
            InnerScope = scope;
        }

        /// <summary>
        /// Gets the scope wrapped by this object.
        /// </summary>
        public ScriptScope InnerScope { get; }

        /// <summary>
        /// Retrieves value of the given variable from this instance without specifying a type. If the
        /// variable is not defined returns null.
        /// </summary>
        /// <remarks>This type allows null to be stored and will return null if that is the value; use <see cref="ScriptScope.TryGetVariable(string, out object)"/> to
        /// determine if the variable name exists.</remarks>
        public object GetVariable(string name)
        {
            // Goes through ExecuteAndWrap, unlike the Try methods below, which call the scope
            // directly.
            return _engineWraper.ExecuteAndWrap(() => InnerScope.GetVariable(name));
        }

        /// <summary>
        /// Retrieves value of the given variable from this instance and converts it to specified
        /// type with implicit conversions. If the variable is not defined returns null.
        /// </summary>
        /// <remarks>Prefer Dynamic method invocation: dynamic function = scope.GetVariable("foo"); function(1,2,3);
        /// do not use function dynamic invocation or direct delegate invocation since it's slow.
        /// Avoid repetitive use of ScriptScope.Get method with delegate types.</remarks>
        public T GetVariable<T>(string name)
        {
            return _engineWraper.ExecuteAndWrap(() => InnerScope.GetVariable<T>(name));
        }

        /// <summary>
        /// Sets value of the given variable.
        /// </summary>
        /// <param name="variableName">The name of the variable to set.</param>
        /// <param name="value">The value to assign to the variable.</param>
        public void SetVariable(string variableName, object value)
        {
            // Overwrites any existing variable of the same name.
            _engineWraper.ExecuteAndWrap(() => InnerScope.SetVariable(variableName, value));
        }


        /// <summary>
        /// Gets the class associated with the name.
        /// </summary>
        /// <remarks>If the value is not defined within the engine's globals, the method returns false.</remarks>
        public bool TryGetClassInstance(string className, out object instance)
        {
            if (InnerScope.TryGetVariable(className, out var result))
            {
                // Invokes the stored value (for a class, this constructs an instance); exceptions
                // from that call propagate rather than returning false.
                instance = result();
                return true;
            }

            instance = null;
            return false;
        }

        /// <summary>
        /// Gets the method with the specified name.
        /// </summary>
        public bool TryGetMethod<T>(string methodName, out T value)
        {
            // Any failure, whether a missing name or a failed conversion to T, yields false and
            // default(T) instead of throwing.
            try
            {
                value = InnerScope.GetVariable<T>(methodName);
                return true;
            }
            catch (Exception)
            { }

            value = default(T);
            return false;
        }
    }
}
