using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.System;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// ViewModel for <see cref="NewMapCreateMessage"/>
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class NewMapCreateViewModel : ScreenViewModel<NewMapCreateMessage>
{
    /// <summary>
    /// Holds the title before the map name is added; set by ConfigureForMapType, so UpdateHeader
    /// relies on that having run first.
    /// </summary>
    private string? _baseTitle;

    /// <inheritdoc />
    public NewMapCreateViewModel(ILogger<NewMapCreateViewModel> logger)
        : base(logger)
    {
        MapDescription = string.Empty;
        MapName = string.Empty;
    }

    private void ConfigureForMapType(CreateMapType mapType)
    {
        if (mapType == CreateMapType.SubMap)
        {
            AllowMapLayoutSelection = false;
            AllowStorageLocationSelection = false;
            _baseTitle = Resource.NewSubmap;
        }
        else
        {
            AllowMapLayoutSelection = true;
            // Choosing a storage location is only offered when the account has cloud access;
            // otherwise Next falls back to Local.
            AllowStorageLocationSelection = Message.UserAccount.HasCloudAccess();
            _baseTitle = Resource.NewMapViewModel_ResetNewMap_New_Map;
        }
    }

    /// <inheritdoc/>
    public override async Task OnAppeared(NewMapCreateMessage message)
    {
        // The base call must come first so that Message is set before NextCommand and the header
        // are written to it.
        await base.OnAppeared(message);

        //Set navigation button to new map create message
        Message.NextCommand = NextCommand;

        //initialize errors state
        ValidateAllProperties();

        //Check if this is attempting to create a submap object
        if (message.ParentMap != null)
        {
            ParentMap = message.ParentMap;
            // Setting NewMapType also triggers OnNewMapTypeChanged, but only when the value
            // differs, so ConfigureForMapType is called again below to cover the unchanged case.
            NewMapType = CreateMapType.SubMap;
        }
        else
        {
            NewMapType = CreateMapType.Map;
        }

        //update user interface
        ConfigureForMapType(NewMapType);

        //Check whether to enable button
        NextCommand.InvalidateCanExecute();

        //Update the header title
        UpdateHeader();
    }

    private void UpdateHeader()
    {
        if (Message == null)
        {
            // The name can change before the screen has appeared, when no message exists yet to
            // receive a header.
            return;
        }

        string title = _baseTitle!;
        if (!string.IsNullOrEmpty(MapName))
        {
            // For example, a base title "New Map" and a name "North Field" give "New Map - North
            // Field".
            title += " - " + MapName;
        }

        Message.Header = title;
    }


    /// <summary>
    /// Name of the new map
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyDataErrorInfo]
    [Required(AllowEmptyStrings = false,
            ErrorMessageResourceName = nameof(Resource.Validation_0_Is_Required),
            ErrorMessageResourceType = typeof(Resource),
            ErrorArguments = [nameof(Resource.Name)],
            ErrorArgumentsResourceType = typeof(Resource))]
    [FileName(ErrorMessageResourceName = nameof(Resource.Validation_0_Contains_Invalid_Characters),
            ErrorMessageResourceType = typeof(Resource),
            ErrorArguments = [nameof(Resource.Name)],
            ErrorArgumentsResourceType = typeof(Resource))]
    [MapDoesNotCurrentlyExist()]
    private string _mapName;

    /// <summary>
    /// Description of the new map
    /// </summary>
    [ObservableProperty]
    private string _mapDescription;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private MapType _newMapLayout;

    [ObservableProperty]
    private CreateMapStorageLocation _newMapStorageLocation;

    [ObservableProperty]
    private CreateMapType _newMapType;

    [ObservableProperty]
    private SystemMapInfo? _parentMap;

    [ObservableProperty]
    private bool _allowMapLayoutSelection = true;

    /// <summary>
    /// Whether or not the user can configure the map storage location
    /// </summary>
    [ObservableProperty]
    private bool _allowStorageLocationSelection;

    /// <summary>
    /// When the map name changes, update the header text
    /// </summary>
    partial void OnMapNameChanged(string value)
    {
        UpdateHeader();
    }

    partial void OnNewMapTypeChanged(CreateMapType value)
    {
        ConfigureForMapType(value);
        UpdateHeader();
    }

    private bool CanSelectNext()
    {
        // A sub-map can only proceed with a parent map; any validation error on the name also
        // blocks it.
        return !HasErrors && (NewMapType != CreateMapType.SubMap || ParentMap != null);
    }

    /// <summary>
    /// Continue to the next step for defining the current element
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectNext))]
    private Task Next()
    {
        // The name is validated untrimmed but passed on trimmed, so surrounding spaces never reach
        // the next screen.
        string trimmedMapName = MapName.Trim();
        string trimmedMapDescription = MapDescription?.Trim() ?? string.Empty;
        // Without cloud access, any stored layout choice is ignored and the map stays local only.
        CreateMapStorageLocation storageLocation = AllowStorageLocationSelection ? NewMapStorageLocation : CreateMapStorageLocation.Local;

        //check if this is for a sub map
        if (NewMapType == CreateMapType.SubMap)
        {
            // Sub-maps skip the layout choice and storage choice entirely and keep the parent map.
            return new NewMapSubmapMessage(trimmedMapName, trimmedMapDescription, ParentMap, Message.UserAccount).Show();
        }

        IScreenChangeMessage screenMessage = NewMapLayout switch
        {
            MapType.RangeRow => new NewMapRangeRowMessage(trimmedMapName, trimmedMapDescription, storageLocation, Message.UserAccount),
            MapType.FourRow => new NewMapFourRowMessage(trimmedMapName, trimmedMapDescription, storageLocation, Message.UserAccount),
            MapType.PlotId => new NewMapStandardPlotIdMessage(trimmedMapName, trimmedMapDescription, storageLocation, Message.UserAccount),
            _ => throw new ArgumentOutOfRangeException(nameof(NewMapLayout), @"The create map layout was not recognized")
        };

        return screenMessage.Show();
    }
}
