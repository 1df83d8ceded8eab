#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;

namespace ELBELIA.Devices;

/// <summary>
/// Helper class that can be used to create a control translator from
/// delegate functions.
/// </summary>
public class ControlTranslator
{
    /// <summary>
    /// Private so this type only serves as a holder for the static Create factory and is never
    /// instantiated.
    /// </summary>
    private ControlTranslator()
        : base()
    {
        // Nothing to do here
    }

    /// <summary>
    /// Creates an <see cref="IControlTranslator"/> using the supplied functions.
    /// </summary>
    /// <param name="commandFunc">The <see cref="Func{TResult}"/> that is called to translate command messages into a controller command.
    /// This <paramref name="commandFunc"/> cannot be null.</param>
    /// <param name="replyFunc">The <see cref="Func{TResult}"/> that is called to translate messages from the device into controller messages.
    /// This <paramref name="replyFunc"/> cannot be null.</param>
    /// <returns>An instance of a <see cref="IControlTranslator"/>.</returns>
    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "The DelegateControlTranslator handles checking this parameter")]
    public static IControlTranslator Create(Func<byte[], byte> commandFunc, Func<byte[], byte> replyFunc) => new DelegateControlTranslator(commandFunc, replyFunc);
}
