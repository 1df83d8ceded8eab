using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ELBELIA.Devices.Scripting
{
    /// <summary>
    /// Wraps a <see cref="ScriptEngine"/> instance.
    /// </summary>
    public class ScriptEngineWrapper
    {
        private const string PythonLibDir = @"Python\Lib";

        private readonly List<string> _modulePaths;

        /// <summary>
        /// Creates a new wrapper for the specified engine.
        /// </summary>
        public ScriptEngineWrapper(ScriptEngine engine)
        {
            Engine = engine;

            _modulePaths = new List<string>();
            AddModulePath(Path.Combine(GetRunningDirectory(), PythonLibDir));
        }

        /// <summary>
        /// Gets the engine for this wrapper.
        /// </summary>
        public ScriptEngine Engine { get; }

        /// <summary>
        /// Gets the list of module paths.
        /// </summary>
        public IList<string> ModulePaths => _modulePaths;

        /// <summary>
        /// Adds the specified module search path/directory to the module path list.
        /// </summary>
        public void AddModulePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var modPathList = Engine.GetSearchPaths();

            if (!modPathList.Contains(path))
            {
                _modulePaths.Add(path);
                modPathList.Add(path);
                Engine.SetSearchPaths(modPathList);
            }
        }

        /// <summary>
        /// Creates a new header script.
        /// </summary>
        public ScriptHeader CreateHeader() => new ScriptHeader(this);

        /// <summary>
        /// Creates a new scope.
        /// </summary>
        public ScriptScopeWrapper CreateScope()
        {
            var scope = ExecuteAndWrap(() => Engine.CreateScope());
            return new ScriptScopeWrapper(this, scope);
        }

        /// <summary>
        /// Creates a <see cref="ScriptSource"/> for the specified file.
        /// </summary>
        public ScriptSourceWrapper CreateScriptSourceFromFile(string file)
        {
            var script = ExecuteAndWrap(() => Engine.CreateScriptSourceFromFile(file));
            return new ScriptSourceWrapper(this, script);
        }

        /// <summary>
        /// Creates a <see cref="ScriptSource"/> from the given string.
        /// </summary>
        public ScriptSourceWrapper CreateScriptSourceFromString(string script)
        {
            var src = ExecuteAndWrap(() => Engine.CreateScriptSourceFromString(script));
            return new ScriptSourceWrapper(this, src);
        }

        /// <summary>
        /// Executes the given function and wraps any exception thrown within a <see cref="ScriptException"/>.
        /// </summary>
        /// <exception cref="ScriptException">
        /// Thrown if the specified function throws an exception;
        /// however, the original exception can be found via the InnerException property.
        /// </exception>
        public T ExecuteAndWrap<T>(Func<T> function)
        {
            try
            {
                return function.Invoke();
            }
            catch (Exception ex)
            {
                var operations = Engine.GetService<ExceptionOperations>();
                var formatted = operations.FormatException(ex);
                throw new ScriptException(formatted, ex);
            }
        }

        /// <summary>
        /// Executes the given action and wraps any exception thrown within a <see cref="ScriptException"/>.
        /// </summary>
        /// <exception cref="ScriptException">Thrown if the specified action throws an exception;
        /// however, the original exception can be found via the InnerException property.</exception>
        public void ExecuteAndWrap(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                var operations = Engine.GetService<ExceptionOperations>();
                var formatted = operations.FormatException(ex);
                throw new ScriptException(formatted, ex);
            }
        }

        /// <summary>
        /// Gets the member of the specified local variable.
        /// </summary>
        public object GetMember(object pythonObject, string variableName)
        {
            return Engine.Operations.GetMember(pythonObject, variableName);
        }

        /// <summary>
        /// Invokes the member of the specified local variable.
        /// </summary>
        public object InvokeMember(object pythonObject, string methodName, object[] parameters)
        {
            return Engine.Operations.InvokeMember(pythonObject, methodName, parameters);
        }

        /// <summary>
        /// Loads assembly from specified assembly name. API allowed only from CAS=FullTrust call sites.
        /// </summary>
        public void LoadAssembly(string assemblyName)
        {
            Engine.Runtime.LoadAssembly(Engine.Runtime.Host.PlatformAdaptationLayer.LoadAssembly(assemblyName));
        }

        /// <summary>
        /// Loads assembly from specified assembly name. API allowed only from CAS=FullTrust call sites.
        /// </summary>
        public void LoadAssembly(Assembly assemblyName)
        {
            Engine.Runtime.LoadAssembly(assemblyName);
        }

        /// <summary>
        /// Loads assembly from specified file path. API allowed only from CAS=FullTrust call sites.
        /// </summary>
        public void LoadAssemblyFromFile(string assemblyFile)
        {
            Engine.Runtime.LoadAssembly(Engine.Runtime.Host.PlatformAdaptationLayer.LoadAssemblyFromPath(assemblyFile));
        }

        /// <summary>
        /// Sets the value of the specified local variable.
        /// </summary>
        /// <exception cref="MissingMemberException">Thrown when the specified variable name does not exist.</exception>
        public void SetMember(object pythonObject, string memberName, object value)
        {
            Engine.Operations.SetMember(pythonObject, memberName, value);
        }

        /// <summary>
        /// Gets the method with the specified name.
        /// </summary>
        public bool TryGetMember(object pythonObject, string memberName, out object method)
        {
            return Engine.Operations.TryGetMember(pythonObject, memberName, out method);
        }

        /// <summary>
        /// Gets the method with the specified name.
        /// </summary>
        public bool TryGetMember<T>(object pythonObject, string memberName, out T value)
        {
            var result = Engine.Operations.TryGetMember(pythonObject, memberName, out var innerValue);

            if (!result)
            {
                value = default(T);
                return false;
            }

            value = (T)innerValue;
            return true;
        }

        private string GetRunningDirectory()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            if (executingAssembly == null)
            {
                throw new ArgumentNullException("assembly");
            }

            var assemblyPath = AppContext.BaseDirectory;

            if (!string.IsNullOrEmpty(assemblyPath))
            {
                assemblyPath = Path.GetDirectoryName(assemblyPath);
            }

            if (!string.IsNullOrEmpty(assemblyPath))
            {
                var uri = new Uri(assemblyPath);
                return uri.LocalPath;
            }

            return string.Empty;
        }
    }
}
