/*
 * Lets the user choose one spatial attribute from the list carried by its screen message, and
 * hands the choice back on that message when the screen closes. The list and the current selection
 * are copied from the message when the screen appears. An item raising RequestSelect becomes the
 * selection and is confirmed at once. A template change appends any new custom traits to the list.
 * Item handlers move whenever the list is replaced and are detached on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public sealed partial class SpatialAttributeSelectorViewModel : ScreenViewModel<SpatialAttributeSelectorMessage>
{
    public const string SELECTED_KEY = "Selected";
    private readonly ITemplateProvider _templateProvider;

    public SpatialAttributeSelectorViewModel(ITemplateProvider templateProvider)
    {
        _templateProvider = templateProvider;
        _templateProvider.TemplateChanged += WhenTemplateChanges;
    }

    public static SpatialAttributeSelectorMessage GetScreenMessage(SpatialAttributeViewModel selected, IList<SpatialAttributeViewModel> traitsAndIds)
    {
        return new SpatialAttributeSelectorMessage(selected, traitsAndIds);
    }

    public override Task OnAppeared(SpatialAttributeSelectorMessage message)
    {
        TraitsAndIds = message.SpatialAttributes;
        SelectedItem = message.SelectedAttribute;

        return base.OnAppeared(message);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        _templateProvider.TemplateChanged -= WhenTemplateChanges;

        TraitsAndIds?.ForEach(vm => vm.RequestSelect -= OnRequestSelect);
    }

    [ObservableProperty]
    private SpatialAttributeViewModel _selectedItem;

    [ObservableProperty]
    private IList<SpatialAttributeViewModel> _traitsAndIds;

    /// <summary>
    /// Handlers are removed from the outgoing list before the new list is stored, so items of a
    /// replaced list no longer confirm a selection.
    /// </summary>
    partial void OnTraitsAndIdsChanging(IList<SpatialAttributeViewModel> oldValue, IList<SpatialAttributeViewModel> newValue)
    {
        oldValue?.ForEach(vm => vm.RequestSelect -= OnRequestSelect);
    }

    partial void OnTraitsAndIdsChanged(IList<SpatialAttributeViewModel> value)
    {
        value?.ForEach(vm => vm.RequestSelect += OnRequestSelect);
    }

    [RelayCommand]
    private Task Close() => Message.TryHide(null);

    [RelayCommand]
    private Task Ok() => Message.TryHide(m => m.SelectedAttribute = SelectedItem);

    private void OnRequestSelect(object sender, EventArgs e)
    {
        SpatialAttributeViewModel select = sender as SpatialAttributeViewModel;
        SelectedItem = select;
        // Confirms on the thread pool without awaiting, so the event handler returns at once while
        // Ok hides the screen.
        Task.Run(Ok).SafeFireAndForget();
    }

    private void WhenTemplateChanges(object sender, TemplateChangedEventArgs e)
    {
        if (e.Template is null || TraitsAndIds is null)
        {
            return;
        }

        // Only custom traits not already present as trait-type entries are added. For template
        // traits A, B, C and a list holding A, only B and C are appended. This changes the same
        // list instance that the message carries.
        TraitsAndIds.AddRange(
            e.Template.CustomTraits
            .Except(
                TraitsAndIds.Where(attribute => attribute.SpatialAttributeType == SpatialAttributeType.Trait)
                            .Select(attribute => (Trait)attribute.Attribute))
            .Select(trait => new SpatialAttributeViewModel(new SpatialAttribute(trait))));
    }
}
