using System;

namespace DorneBex.Core
{
    /// <summary>
    /// A marker attribute which indicates that this type is Injectable.
    /// <para>
    /// Putting an <i>Injectable</i> attribute into a class indicates that the class is a service
    /// which can be used within a composition root.
    /// </para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
        AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute : Attribute
    {
        /// <summary>
        /// Gets the injection type.
        /// </summary>
        /// <value>
        /// The injection type.
        /// </value>
        public InjectAs InjectionType { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InjectableAttribute" /> class.
        /// </summary>
        /// <param name="injectionType">Type of the injection.</param>
        public InjectableAttribute(InjectAs injectionType)
        {
            // AllowMultiple is true, so one type can carry several Injectable attributes with
            // different injection types.
            InjectionType = injectionType;
        }
    }

    /// <summary>
    /// Generic form of InjectableAttribute: the service type is given as TService rather than as a
    /// constructor argument, and AllowMultiple lets one type register under several services.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
    AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute<TService> : Attribute
    {
        public InjectAs InjectionType { get; }
        
        public InjectableAttribute(InjectAs injectionType)
        {
            InjectionType = injectionType;
        }

    }
}
