namespace ELBELIA.Alta.Storage.DataSync;

/// <summary>
/// The kind of a Mirus trait in the DataSync template. It is kept in the trait's custom meta data
/// and decides the trait ID prefix: T_, I_, R_ or L_. Trait is the default for template traits
/// that name no type.
/// </summary>
public enum MirusTraitType
{
    Trait,
    Identifier,
    Reserved,
    Link
}
