/*
 * Hosts the new-map flow as a sub-navigation screen and drives its inner sub-screens. When it
 * appears, it subscribes to the navigator's screen changes and shows either the copy or the
 * selection sub-screen. On each screen change it moves its close and property handlers to the new
 * current screen and copies that screen's header and commands, so its own bar reflects the active
 * step. A sub-screen's close request hides this screen's message, carrying the created maps back
 * on it. Disposing unhooks every handler.
 */
using System.ComponentModel;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// A sub navigation view model for the new map screen.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class NewMapViewModel : SubNavigationScreenViewModel<NewMapMessage>
{
    public NewMapViewModel(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        : base(NewMapNavigationToken, viewFactory, viewModelLocator, loggerFactory)
    { }

    /// <summary>
    /// The navigation token to utilize for this sub navigation screen.
    /// </summary>
    public const string NewMapNavigationToken = "NewMap";

    /// <summary>
    /// The sub-screen whose events are hooked; kept so its handlers can be removed when the screen
    /// changes or on dispose.
    /// </summary>
    private ScreenChangeMessage? _currentSubScreenMessage;

    [ObservableProperty]
    private string _header = string.Empty;

    [ObservableProperty]
    private IAsyncRelayCommand? _nextCommand;

    [ObservableProperty]
    private IAsyncRelayCommand? _okCommand;

    public override async Task OnAppeared(NewMapMessage message)
    {
        await base.OnAppeared(message);

        ViewNavigator.ScreenChanged += WhenScreenChanges;

        // Shows the copy step only when the message is a copy with a project identifier set; for
        // example, a copy message without an identifier falls back to the selection step.
        ScreenChangeMessage newMapMessage = (message == null || !message.IsCopy || message.CopyMapProjectIdentifier == null)
             ? new NewMapSelectionMessage(message!.UserAccount)
             : new CopyMapMessage(message.CopyMapProjectIdentifier, message.CopyMapInfo, message.UserAccount);

        // Showing is not awaited, so this method returns before the sub-screen is on screen.
        newMapMessage.Show().SafeFireAndForget();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Handlers are removed only on explicit disposal.
        if (!disposing)
        {
            return;
        }

        // Unhook/cleanup from messages
        if (ViewNavigator is not null)
        {
            ViewNavigator.ScreenChanged -= WhenScreenChanges;
        }
        if (_currentSubScreenMessage is not null)
        {
            if (_currentSubScreenMessage is INewMapSubScreenMessage knownScreenMessage)
            {
                knownScreenMessage.CloseRequested -= WhenSubScreenMessageRequestsClose;
            }
            _currentSubScreenMessage.PropertyChanged -= WhenSubScreenMessagePropertyChanges;
            _currentSubScreenMessage = null;
        }
    }

    private void WhenScreenChanges(object? sender, EventArgs e)
    {
        // scoped cleanup from previous message
        if (_currentSubScreenMessage is not null)
        {
            if (_currentSubScreenMessage is INewMapSubScreenMessage knownScreenMessage)
            {
                knownScreenMessage.CloseRequested -= WhenSubScreenMessageRequestsClose;
            }
            _currentSubScreenMessage.PropertyChanged -= WhenSubScreenMessagePropertyChanges;
        }

        // Stored before hooking, so the next change can unhook exactly this screen.
        _currentSubScreenMessage = ViewNavigator.CurrentScreen;

        var knownMessage = _currentSubScreenMessage as INewMapSubScreenMessage;
        if (knownMessage is not null)
        {
            knownMessage.CloseRequested += WhenSubScreenMessageRequestsClose;
            knownMessage.PropertyChanged += WhenSubScreenMessagePropertyChanges;
        }

        // A screen that is not a new-map sub-screen clears both commands and shows the default
        // title.
        Header = knownMessage?.Header ?? Resource.NewMapViewModel_ResetNewMap_New_Map;
        NextCommand = knownMessage?.NextCommand;
        OkCommand = knownMessage?.OkCommand;

        // Newly adopted commands are re-queried so bound buttons pick up their current enabled
        // state.
        NextCommand?.InvalidateCanExecute();
        OkCommand?.InvalidateCanExecute();
    }

    private void WhenSubScreenMessagePropertyChanges(object? sender, PropertyChangedEventArgs eventArguments)
    {
        if (_currentSubScreenMessage is not INewMapSubScreenMessage message)
        {
            return;
        }

        switch (eventArguments.PropertyName)
        {
            case nameof(INewMapSubScreenMessage.Header):
                // An empty or whitespace header falls back to the default title.
                Header = string.IsNullOrWhiteSpace(message.Header) ? Resource.NewMapViewModel_ResetNewMap_New_Map : message.Header;
                break;

            case nameof(INewMapSubScreenMessage.NextCommand):
                NextCommand = message.NextCommand;
                NextCommand?.InvalidateCanExecute();
                break;

            case nameof(INewMapSubScreenMessage.OkCommand):
                OkCommand = message.OkCommand;
                OkCommand?.InvalidateCanExecute();
                break;
        }
    }

    private async void WhenSubScreenMessageRequestsClose(object? sender, NewMapAsyncEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            await Message.TryHide(m =>
            {
                // Set inside the hide callback so the hidden message carries the sub-screen's
                // results to its receiver.
                m.NewMapProjectIdentifiers = e.NewMapProjectIdentifiers;
                m.NewSubMapIdentifiers = e.NewSubMapIdentifiers;
                // Only the sub-screen's Close(bool) overload sets RefreshAllMaps on the event args.
                m.RefreshAllMaps = e.RefreshAllMaps;
            });
        });
    }

    /// <summary>
    /// Hides without setting any results, so the message keeps its earlier lists and flag.
    /// </summary>
    [RelayCommand]
    private Task Close() => Message.TryHide();
}
