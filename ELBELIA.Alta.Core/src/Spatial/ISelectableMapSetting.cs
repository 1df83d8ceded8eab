/*
 * A map setting that offers a list of values and a current display value. The generic form retypes
 * both to T with new members, so implementers still have to provide the object and non-generic
 * IEnumerable versions.
 */
using DorneBex.Mvvm.ViewModel;
using System.Collections;
using System.Collections.Generic;

namespace ELBELIA.Alta.Spatial
{
    public interface ISelectableMapSetting : IViewModel
    {
        IEnumerable SelectableValues { get; }
        object? DisplayValue { get; set; }
        string DisplayName { get; }
    }

    public interface ISelectableMapSetting<T> : ISelectableMapSetting
    {
        new IEnumerable<T> SelectableValues { get; }
        new T? DisplayValue { get; set; }
    }
}
