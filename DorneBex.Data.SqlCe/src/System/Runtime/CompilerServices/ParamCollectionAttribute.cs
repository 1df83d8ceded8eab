#if NETFRAMEWORK

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ParamCollectionAttribute : Attribute
    {
        public ParamCollectionAttribute()
        {
        }
    }
}

#else

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ParamCollectionAttribute : Attribute
    {
        public ParamCollectionAttribute()
        {
        }
    }
}
#endif
