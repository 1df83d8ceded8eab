using Microsoft.Scripting.Hosting;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ELBELIA.Devices.Scripting
{
    /// <summary>
    /// A script that defines the dependency properties for an Event or Verification.
    /// </summary>
    public class ScriptHeader : IScriptHeader
    {
        private readonly ScriptEngineWrapper _engineWrapper;
        private readonly List<string> _headerList = new List<string>();

        /// <summary>
        /// Null means not compiled yet or changed since; HasChanges reads this same field, so a
        /// fresh header reports changes.
        /// </summary>
        private CompiledCode _compiledHeader;

        public ScriptHeader(ScriptEngineWrapper engineWrapper)
        {
            _engineWrapper = engineWrapper ?? throw new ArgumentNullException(nameof(engineWrapper));
        }

        /// <summary>
        /// Gets the compiled header script.
        /// </summary>
        public CompiledCode CompiledHeader
        {
            get
            {
                // Compiled lazily on first use and cached until the next Add.
                if (_compiledHeader == null)
                {
                    var script = _engineWrapper.CreateScriptSourceFromString(HeaderScript);
                    _compiledHeader = script.Compile();
                }

                return _compiledHeader;
            }
        }

        /// <summary>
        /// Gets a flag indicating if this instance has changes since being compiled.
        /// </summary>
        public bool HasChanges => _compiledHeader == null;

        /// <summary>
        /// Gets the list of header lines.
        /// </summary>
        public ReadOnlyCollection<string> HeaderList => _headerList.AsReadOnly();

        /// <summary>
        /// Gets the complete header script with new line feeds.
        /// </summary>
        public string HeaderScript => string.Join(Environment.NewLine, _headerList.ToArray());

        #region Public Methods

        /// <summary>
        /// Adds the specified lines to this header.
        /// </summary>
        /// <remarks>New line feeds are automatically removed.</remarks>
        public void Add(params string[] lines)
        {
            if (lines == null)
            {
                throw new ArgumentNullException(nameof(lines));
            }

            foreach (var item in lines)
            {
                // Only trailing CR/LF characters are stripped; line breaks inside an item stay. A
                // null item throws after earlier items were already added.
                _headerList.Add(item.TrimEnd(Environment.NewLine.ToCharArray()));
                // Invalidate the cache so the next CompiledHeader recompiles with the new line; an
                // empty array leaves the cache intact.
                _compiledHeader = null;
            }
        }

        /// <summary>
        /// Adds the specified header to this one.
        /// </summary>
        public void Add(IList<string> header)
        {
            Add(header.ToArray());
        }

        /// <summary>
        /// Executes this header script in the given scope.
        /// </summary>
        public void Execute(ScriptScopeWrapper scriptScopeWrapper)
        {
            Execute(scriptScopeWrapper.InnerScope);
        }

        /// <summary>
        /// Executes this header script in the given scope.
        /// </summary>
        public void Execute(ScriptScope scriptScope)
        {
            _engineWrapper.ExecuteAndWrap(() => CompiledHeader.Execute(scriptScope));
        }

        /// <summary>
        /// Executes this header script in the given scope.
        /// </summary>
        public void Execute(ScriptScope scriptScope, ScriptEngineWrapper engineWrapper)
        {
            // The passed wrapper only wraps execution; compilation still uses the wrapper given to
            // the constructor.
            engineWrapper.ExecuteAndWrap(() => CompiledHeader.Execute(scriptScope));
        }

        /// <summary>
        /// Executes this header script in the given scope.
        /// </summary>
        public void Execute(ScriptScopeWrapper scriptScopeWrapper, ScriptEngineWrapper engineWrapper)
        {
            engineWrapper.ExecuteAndWrap(() => CompiledHeader.Execute(scriptScopeWrapper.InnerScope));
        }

        #endregion
    }
}
