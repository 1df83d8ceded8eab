using System;

namespace DorneBex.Core
{
    /// <summary>Attribute used to mark the reactive properties and fields of a ViewModel</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = false, Inherited = false)]
    internal sealed class ReactivePropertyAttribute : Attribute
    { }
}
