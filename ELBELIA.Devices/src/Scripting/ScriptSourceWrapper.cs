/*
 * Wraps a DLR ScriptSource so that each compile and execute call passes through the engine
 * wrapper's ExecuteAndWrap as a delegate, and the wrapper's handling applies to all of them. The
 * four Compile overloads mirror ScriptSource.Compile one to one. The public Execute methods take a
 * ScriptScopeWrapper and unwrap its InnerScope, so callers never pass a raw ScriptScope; private
 * overloads make the actual call. The internal constructor limits creation to this assembly.
 */
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptSourceWrapper
    {
        private readonly ScriptEngineWrapper _engineWrapper;
        private readonly ScriptSource _scriptSource;

        /// <summary>
        /// Neither argument is checked for null.
        /// </summary>
        internal ScriptSourceWrapper(ScriptEngineWrapper engineWrapper, ScriptSource scriptSource)
        {
            _engineWrapper = engineWrapper;
            _scriptSource = scriptSource;
        }

        public CompiledCode Compile()
        {
            return _engineWrapper.ExecuteAndWrap(() =>
            {
                return _scriptSource.Compile();
            });
        }

        public CompiledCode Compile(CompilerOptions compilerOptions)
        {
            return _engineWrapper.ExecuteAndWrap(() =>
            {
                return _scriptSource.Compile(compilerOptions);
            });
        }

        public CompiledCode Compile(CompilerOptions compilerOptions, ErrorListener errorListener)
        {
            return _engineWrapper.ExecuteAndWrap(() =>
            {
                return _scriptSource.Compile(compilerOptions, errorListener);
            });
        }

        public CompiledCode Compile(ErrorListener errorListener)
        {
            return _engineWrapper.ExecuteAndWrap(() =>
            {
                return _scriptSource.Compile(errorListener);
            });
        }

        public void Execute(ScriptScopeWrapper scriptScope)
        {
            // A null scriptScope throws NullReferenceException when its InnerScope is read.
            Execute(scriptScope.InnerScope);
        }

        public T Execute<T>(ScriptScopeWrapper scriptScope)
        {
            return Execute<T>(scriptScope.InnerScope);
        }

        private void Execute(ScriptScope scriptScope)
        {
            // The explicit object type argument fixes the generic parameter; the script's result
            // is discarded.
            _engineWrapper.ExecuteAndWrap<object>(() =>
            {
                return _scriptSource.Execute(scriptScope);
            });
        }

        private T Execute<T>(ScriptScope scriptScope)
        {
            return _engineWrapper.ExecuteAndWrap(() =>
            {
                return _scriptSource.Execute<T>(scriptScope);
            });
        }
    }
}
