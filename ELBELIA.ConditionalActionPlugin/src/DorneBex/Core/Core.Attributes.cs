/*
 * Declares internal attributes that tag assemblies, types, fields and properties with
 * composition-root, injection, reactive-property and screen-message markers. Each attribute only
 * stores its constructor arguments, and its AttributeUsage limits where it may be applied and how
 * often.
 */
using System;

namespace DorneBex.Core
{
    /// <summary>
    /// Single-use and assembly-level, so one assembly can name at most one composition root.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class CompositionRootAttribute : Attribute
    {
        public string CompositionRootName { get; }

        public string Namespace { get; }

        public CompositionRootAttribute(string compositionRootName, string @namespace)
        {
            CompositionRootName = compositionRootName;
            Namespace = @namespace;
        }
    }


    /// <summary>
    /// AllowMultiple lets one type carry several of these, each with its own InjectionType, and
    /// Inherited = false keeps derived types from gaining them.
    /// </summary>
    [AttributeUsage(
         AttributeTargets.Class
            | AttributeTargets.Struct
            | AttributeTargets.Interface,
        AllowMultiple = true,
        Inherited = false)]
    internal sealed class InjectableAttribute : Attribute
    {
        public InjectAs InjectionType { get; }

        public InjectableAttribute(InjectAs injectionType) => InjectionType = injectionType;
    }


    /// <summary>
    /// Generic variant whose TService type argument names the service type; it may also be applied
    /// several times.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class
             | AttributeTargets.Struct
             | AttributeTargets.Interface,
         AllowMultiple = true,
         Inherited = false)]
    internal sealed class InjectableAttribute<TService> : Attribute
    {
        public InjectAs InjectionType { get; }

        public InjectableAttribute(InjectAs injectionType) => InjectionType = injectionType;
    }


    /// <summary>
    /// Has no data, so its presence on a class is the whole signal.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class InjectableCompositionAttribute : Attribute
    {
    }


    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    internal sealed class ReactivePropertyAttribute : Attribute
    {
    }


    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class ScreenMessageAttribute : Attribute
    {
    }
}
