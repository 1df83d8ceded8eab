using System.Collections.Generic;
using Microsoft.Scripting.Hosting;
using JetBrains.Annotations;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ELBELIA.Devices.Scripting;

/// <summary>
/// Represents an object that can act as the header for device scripts.
/// </summary>
[PublicAPI]
[Localizable(false)]
public interface IScriptHeader
{
    /// <summary>
    /// Gets the compiled code of the header.
    /// </summary>
    CompiledCode CompiledHeader { get; }

    /// <summary>
    /// Gets a value indicating whether the object has been modified since it was created.
    /// </summary>
    bool HasChanges { get; }

    /// <summary>
    /// Gets the individual lines of script in the header.
    /// </summary>
    ReadOnlyCollection<string> HeaderList { get; }

    /// <summary>
    /// Gets the entire script that makes up the header.
    /// </summary>
    string HeaderScript { get; }

    /// <summary>
    /// Adds one or more individual lines of script to the header.
    /// </summary>
    void Add(params string[] lines);


    /// <summary>
    /// Adds a collection of script lines to the header.
    /// </summary>
    void Add(IList<string> header);

    /// <summary>
    /// Executes the header script in the specified <see cref="ScriptScope"/>.
    /// </summary>
    void Execute(ScriptScope scriptScope);

    /// <summary>
    /// Executes the header script in the specified <see cref="ScriptScope"/>.
    /// </summary>
    void Execute(ScriptScopeWrapper scriptScopeWrapper);

    /// <summary>
    /// Executes the header script in the specified <see cref="ScriptScope"/> while using
    /// the specified <see cref="ScriptEngine"/>.
    /// </summary>
    void Execute(ScriptScope scriptScope, ScriptEngineWrapper engineWrapper);

    /// <summary>
    /// Executes the header script in the specified <see cref="ScriptScopeWrapper"/> while using
    /// the specified <see cref="ScriptEngine"/>.
    /// </summary>
    void Execute(ScriptScopeWrapper scriptScopeWrapper, ScriptEngineWrapper engineWrapper);
}
