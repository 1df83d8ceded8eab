/*
 * Backs the conditional actions settings page, which lists the attachment's statements as
 * ConditionalActionViewModel rows. Each time the page is selected, the list is rebuilt from the
 * attachment. Create and edit open a designer message; once it hides, the result goes through the
 * dispatcher to SaveAndUpdateStatement. That method saves to the attachment and adds or replaces
 * rows. Copy, delete and toggle all act on Selected, whose changes re-check those commands'
 * CanExecute and set each row's IsSelected flag. Any change to the collection raises
 * HasConditionalActions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.ConditionalActionPlugin.ViewModels;
using ELBELIA.ConditionalActionPlugin.Views;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using DorneBex.Mvvm.ViewModel;
using System.Xml.Linq;
using AsyncAwaitBestPractices;

namespace ELBELIA.ConditionalActionPlugin;

public partial class ConditionalActionsMenuItem : ELBELIA.Alta.ViewModels.Setup.SettingPanelItem
{
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Setting Selected re-queries CanExecute on four commands so their buttons enable or disable.
    /// CreateNewConditionCommand has no condition and is not listed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopySelectedConditionCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteConditionCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditSelectedConditionCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleActiveCommand))]
    private ConditionalActionViewModel _selected = default!;

    public ConditionalActionsMenuItem(ConditionalActionAttachment attachment, IAsyncDispatcher dispatcher, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory) : base(viewFactory, viewModelLocator, loggerFactory)
    {
        ConditionalActions = [];
        Attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Each button wraps a generated command, so its enabled state follows that command's
        // CanExecute.
        Buttons =
        [
            new IconButtonViewModel(ToggleActiveCommand, loggerFactory) { Icon = ButtonIcons.Refresh },
            new IconButtonViewModel(CreateNewConditionCommand, loggerFactory) { Icon = ButtonIcons.PlusCircle },
            new IconButtonViewModel(EditSelectedConditionCommand, loggerFactory) { Icon = ButtonIcons.Pencil },
            new IconButtonViewModel(CopySelectedConditionCommand, loggerFactory) { Icon = ButtonIcons.Copy },
            new IconButtonViewModel(DeleteConditionCommand, loggerFactory) { Icon = ButtonIcons.Trash },
        ];

        // Keeps HasConditionalActions current after Add, Remove and Clear. Dispose removes this
        // handler.
        ConditionalActions.CollectionChanged += WhenConditionalActionsCollectionChanges;
    }

    public ConditionalActionAttachment Attachment { get; }

    public ObservableCollection<ConditionalActionViewModel> ConditionalActions { get; }

    public override string DisplayName => Properties.Resources.Conditional_Actions;

    public override string Name => Properties.Resources.Conditional_Actions;

    public override bool HasChildren => false;

    public bool HasConditionalActions => ConditionalActions.Count > 0;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (!disposing) return;

        ConditionalActions.CollectionChanged -= WhenConditionalActionsCollectionChanges;
    }

    protected override List<ISettingPanelItem>? GetChildren()
    {
        return null;
    }

    protected override object OnCreateView()
    {
        IView result = ViewFactory.CreateView<ConditionalActionsView>();
        result.BindViewModel(this);
        return result;
    }

    public override async ValueTask OnSelected()
    {
        await base.OnSelected();

        // Clearing first stops rows from doubling when the page is selected again. Every row is a
        // new view model built from the attachment's current statements.
        ConditionalActions.Clear();

        if (Attachment.ConditionalActions is not null)
        {
            ConditionalActions.AddRange(Attachment.ConditionalActions.Select(item => new ConditionalActionViewModel(item, _loggerFactory.CreateLogger<ConditionalActionViewModel>())));
        }
    }

    bool CanCopySelectedCondition()
    {
        // Copy needs a selection and a name of at most 180 characters. For example, a
        // 181-character name disables the Copy button.
        return CanDeleteSelected() && Selected.Name.Length <= 180;
    }

    bool CanDeleteSelected()
    {
        return Selected is not null;
    }

    bool CanToggleActive()
    {
        return Selected is not null;
    }

    [RelayCommand(CanExecute = nameof(CanCopySelectedCondition))]
    void CopySelectedCondition()
    {
        try
        {
            // If Copy returns anything other than a ConditionalActionStatement, nothing is added.
            // When it succeeds, the new row is appended and becomes the selection.
            if (Attachment.Copy(Selected.Statement) is ConditionalActionStatement result)
            {
                var newViewModel = new ConditionalActionViewModel(result, _loggerFactory.CreateLogger<ConditionalActionViewModel>());
                ConditionalActions.Add(newViewModel);
                Selected = newViewModel;
            }
        }
        catch (PathTooLongException e)
        {
            Logger.LogError(e);
            ToastNotificationPost.SendError(string.Format(Properties.Resources.Failed_to_copy__0_, Selected.Name), Properties.Resources.Failed_to_Copy);
        }
    }

    [RelayCommand]
    Task CreateNewCondition()
    {
        ConditionalActionDesignerMessage message = new() { Attachment = Attachment };
        // The callback runs after the designer hides. It hands the update to _dispatcher because
        // the update changes the collection bound to the view.
        message.AfterHidden(_ =>
        {
            _dispatcher.Invoke(() => OnNewLightboxHidden(message));
            return ValueTask.CompletedTask;
        });
        return message.Show();
    }

    void Delete(ConditionalActionViewModel delete)
    {
        // The statement is removed from the attachment first, then from the list. Removing it from
        // the list raises HasConditionalActions through the collection handler.
        Attachment.Delete(delete.Statement);
        ConditionalActions.Remove(delete);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    void DeleteCondition()
    {
        Delete(Selected);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    Task EditSelectedCondition()
    {
        // Setting StatementToEdit puts the designer in edit mode. SaveAndUpdateStatement then uses
        // it to find the old row.
        ConditionalActionDesignerMessage message = new() { Attachment = Attachment, StatementToEdit = Selected.Statement };
        message.AfterHidden(_ =>
        {
            _dispatcher.Invoke(() => OnNewLightboxHidden(message));
            return ValueTask.CompletedTask;
        });
        return message.Show();
    }

    private void OnNewLightboxHidden(ConditionalActionDesignerMessage message)
    {
        var resultStatement = message.ResultStatement;
        var statementToEdit = message.StatementToEdit;
        // For a create, StatementToEdit stays null, so the result is only appended.
        SaveAndUpdateStatement(resultStatement, statementToEdit);
    }

    private void SaveAndUpdateStatement(ConditionalActionStatement? resultStatement, ConditionalActionStatement? statementToEdit)
    {
        // A null result means the designer produced nothing, so nothing is saved or changed.
        if (resultStatement is not null)
        {
            Attachment.Save(resultStatement);

            if (statementToEdit is not null)
            {
                // Statements are the same, editing in place
                if (statementToEdit.Name == resultStatement.Name)
                {
                    var statementToModify = ConditionalActions.FirstOrDefault(condition => condition.Statement.Equals(statementToEdit));
                    if (statementToModify is not null) statementToModify.Statement = resultStatement;
                    return;
                }
                else
                {
                    // When the name has changed, the old statement is deleted from the attachment
                    // and the list. For example, renaming "A" to "B" saves B, deletes A, then
                    // appends B as a new selected row.
                    var statementToDelete = ConditionalActions.FirstOrDefault(condition => condition.Statement.Equals(statementToEdit));
                    if (statementToDelete is not null) Delete(statementToDelete);
                }
            }

            var newViewModel = new ConditionalActionViewModel(resultStatement, _loggerFactory.CreateLogger<ConditionalActionViewModel>());
            ConditionalActions.Add(newViewModel);
            Selected = newViewModel;

            OnPropertyChanged(nameof(HasConditionalActions));
        }
    }

    [RelayCommand(CanExecute = nameof(CanToggleActive))]
    void ToggleActive()
    {
        // The flag is flipped on the selected statement itself, and that statement is passed as
        // both result and original. Because the names match, it is saved and kept in the same row.
        // Invalidate then refreshes the row's display.
        Selected.Statement.IsActive = !Selected.Statement.IsActive;
        SaveAndUpdateStatement(Selected.Statement, Selected.Statement);
        Selected.Invalidate();
    }

    private void WhenConditionalActionsCollectionChanges(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasConditionalActions));
    }

    partial void OnSelectedChanged(ConditionalActionViewModel value)
    {
        // Only the row equal to value gets IsSelected set to true; every other row is set to
        // false. A null value clears them all.
        ConditionalActions.ForEach(item => item.IsSelected = item == value);
    }
}
