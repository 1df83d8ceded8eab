/*
 * Assembly-level marker naming a composition root and a namespace. An assembly may carry at most
 * one, and both strings are stored as given, without checks.
 */
using System;

namespace DorneBex.Core {
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class CompositionRootAttribute : Attribute {
        public string CompositionRootName { get; }
        public string Namespace { get; }

        public CompositionRootAttribute(string compositionRootName, string @namespace) {
            CompositionRootName = compositionRootName;
            Namespace = @namespace;
        }
    }
}
