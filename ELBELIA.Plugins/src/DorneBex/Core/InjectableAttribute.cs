/*
 * Two markers for classes, structs and interfaces that record an InjectAs choice. The generic form
 * also names a service type through TService. Either marker may be repeated on one type, and
 * neither is inherited.
 */
using System;

namespace DorneBex.Core {
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
        AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute : Attribute {
        public InjectAs InjectionType { get; }

        public InjectableAttribute(InjectAs injectionType) {
            InjectionType = injectionType;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
        AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute<TService> : Attribute {
        public InjectAs InjectionType { get; }

        public InjectableAttribute(InjectAs injectionType) {
            InjectionType = injectionType;
        }
    }
}
