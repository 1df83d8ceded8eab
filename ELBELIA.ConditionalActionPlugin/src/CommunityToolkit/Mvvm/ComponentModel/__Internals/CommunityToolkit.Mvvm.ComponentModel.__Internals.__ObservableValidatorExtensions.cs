using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using ELBELIA.ConditionalActionPlugin;
using ELBELIA.ConditionalActionPlugin.ViewModels;
namespace CommunityToolkit.Mvvm.ComponentModel.__Internals
{
    /// <summary>
    /// An extension with internal helpers to statically initialize <see cref="ObservableValidator"/> types.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("This type is not intended to be used directly by user code", false)]
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservableValidatorValidateAllPropertiesGenerator", "8.4.0.0")]
    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    internal static class __ObservableValidatorExtensions
    {
        /// <summary>
        /// Implements the generated validation action for <see cref="global::ELBELIA.ConditionalActionPlugin.ConditionalActionsMenuItem"/>.
        /// </summary>
        /// <param name="instance">The input <see cref="global::ELBELIA.ConditionalActionPlugin.ConditionalActionsMenuItem"/> instance to process.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code", false)]
        public static Action<object> CreateAllPropertiesValidator(ConditionalActionsMenuItem _)
        {
            return ValidateAllProperties;

            void ValidateAllProperties(object obj)
            {
                _ = (ConditionalActionsMenuItem)obj;
            }
        }

        /// <summary>
        /// Implements the generated validation action for <see cref="global::ELBELIA.ConditionalActionPlugin.ViewModels.ActionViewModel"/>.
        /// </summary>
        /// <param name="instance">The input <see cref="global::ELBELIA.ConditionalActionPlugin.ViewModels.ActionViewModel"/> instance to process.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code", false)]
        public static Action<object> CreateAllPropertiesValidator(ActionViewModel _)
        {
            return ValidateAllProperties;

            void ValidateAllProperties(object obj)
            {
                _ = (ActionViewModel)obj;
            }
        }

        /// <summary>
        /// Implements the generated validation action for <see cref="global::ELBELIA.ConditionalActionPlugin.ViewModels.ConditionalActionDesignerViewModel"/>.
        /// </summary>
        /// <param name="instance">The input <see cref="global::ELBELIA.ConditionalActionPlugin.ViewModels.ConditionalActionDesignerViewModel"/> instance to process.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code", false)]
        public static Action<object> CreateAllPropertiesValidator(ConditionalActionDesignerViewModel _)
        {
            return ValidateAllProperties;

            void ValidateAllProperties(object obj)
            {
                _ = (ConditionalActionDesignerViewModel)obj;
            }
        }

        /// <summary>
        /// Implements the generated validation action for <see cref="global::ELBELIA.ConditionalActionPlugin.ViewModels.ConditionalActionViewModel"/>.
        /// </summary>
        /// <param name="instance">The input <see cref="global::ELBELIA.ConditionalActionPlugin.ViewModels.ConditionalActionViewModel"/> instance to process.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code", false)]
        public static Action<object> CreateAllPropertiesValidator(ConditionalActionViewModel _)
        {
            return ValidateAllProperties;

            void ValidateAllProperties(object obj)
            {
                _ = (ConditionalActionViewModel)obj;
            }
        }

        /// <summary>
        /// Implements the generated validation action for <see cref="global::ELBELIA.ConditionalActionPlugin.ViewModels.ConditionViewModel"/>.
        /// </summary>
        /// <param name="instance">The input <see cref="global::ELBELIA.ConditionalActionPlugin.ViewModels.ConditionViewModel"/> instance to process.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code", false)]
        public static Action<object> CreateAllPropertiesValidator(ConditionViewModel _)
        {
            return ValidateAllProperties;

            void ValidateAllProperties(object obj)
            {
                _ = (ConditionViewModel)obj;
            }
        }
    }
}
