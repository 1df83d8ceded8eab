using System;

namespace DorneBex.Core
{
    /// <summary>
    /// A marker attribute which indicates that this type is an Injectable Composition type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class InjectableCompositionAttribute : Attribute { }
}
