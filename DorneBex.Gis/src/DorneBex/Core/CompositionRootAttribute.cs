using System;

namespace DorneBex.Core
{
    /// <summary>
    /// Used to declare a Composition Root for an assembly
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class CompositionRootAttribute : Attribute
    {
        /// <summary>
        /// Gets the name of the composition root to be generated.
        /// </summary>
        public string CompositionRootName { get; }

        /// <summary>
        /// Determines the namespace in where the composition root will be generated.
        /// </summary>
        public string Namespace { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CompositionRootAttribute" /> class.
        /// </summary>
        /// <param name="compositionRootName">Name of the composition root.</param>
        /// <param name="namespace">The namespace where the composition root will be generated in.</param>
        public CompositionRootAttribute(string compositionRootName, string @namespace)
        {
            // Both values are stored unchanged; only one instance is allowed per assembly, because
            // AllowMultiple is false.
            CompositionRootName = compositionRootName;
            Namespace = @namespace;
        }
    }
}
