using System;

namespace DorneBex.Core
{
    /// <summary>
    /// Used to mark messages as Screen Messages for Interface Composition
    /// <para>
    /// Screen Messages are the core messaging protocol for the Interface Composition framework.
    /// Each ViewModel should have a public message type that serves to provide the message to resolve a screen request.
    /// </para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class ScreenMessageAttribute : Attribute
    { }
}
