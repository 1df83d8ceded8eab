namespace DorneBex.Core;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
internal sealed class CompositionRootAttribute : Attribute {
    /// <param name="compositionRootName">The name of the composition root type to be generated</param>
    /// <param name="namespace">The namespace that the composition root should be output to</param>
    public CompositionRootAttribute(string compositionRootName, string @namespace) {
        CompositionRootName = compositionRootName;
        Namespace = @namespace;
    }
    
    public string CompositionRootName { get; }
    public string Namespace { get; }
}
