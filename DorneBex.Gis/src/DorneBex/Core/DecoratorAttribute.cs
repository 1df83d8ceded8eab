using System;

namespace DorneBex.Core
{
    /// <summary>
    /// Used to bind decorators with their corresponding service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class DecoratorAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DecoratorAttribute"/> class.
        /// </summary>
        /// <param name="type">
        /// Declared type of the service being decorated.
        /// This is often not the same as the Implementing type of the object being decorated,
        /// as multiple Implementations may be defined at once and injected on the same service.
        /// </param>
        public DecoratorAttribute(Type type)
        {
            // The service type being decorated is stored as given, so it can differ from the
            // concrete type of any one decorated implementation.
            DecorateeType = type;
        }

        /// <summary>
        /// Gets the type of the service that is being decorated
        /// </summary>
        /// <value>
        /// The type of the service that is being decorated.
        /// </value>
        public Type DecorateeType { get; }
    }
}
