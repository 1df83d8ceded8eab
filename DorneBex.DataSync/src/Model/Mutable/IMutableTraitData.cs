/*
 * Editable trait data that keeps its Original and turns back into an immutable TraitDataBase; the
 * generic form narrows both to the concrete T.
 */
namespace DorneBex.DataSync.Model.Mutable;

public interface IMutableTraitData : Model.TraitData.ITraitData, IUintaData, IMutableUintaObject
{
    /// <summary>
    /// Members marked new redeclare the read-only ITraitData ones and add setters here.
    /// </summary>
    new bool Deleted { get; set; }
    new string DisplayText { get; set; }
    Model.TraitData.TraitDataBase Original { get; }
    new Trait Trait { get; set; }
    new DateTimeOffset UpdatedAt { get; set; }
    new object[] Values { get; }
    new Model.TraitData.TraitDataBase ToImmutableObject();
    bool IsSkipped { get; set; }
    void ClearAndMarkDeleted();
}

public interface IMutableTraitData<out T> : IMutableTraitData, Model.TraitData.ITraitData, IUintaData, IMutableUintaObject, IMutableUintaObject<T>
    where T : Model.TraitData.TraitDataBase
{
    new T Original { get; }
    new T ToImmutableObject();
}
