/*
 * View model for an icon button whose click comes from one of three sources: a wrapped ICommand,
 * an async delegate with an optional can-execute check, or a subclass override of OnClick. The
 * generated ClickCommand gates on CanClick, runs OnClick, then awaits each after-executed
 * interceptor in order. CanClick is re-queried when the wrapped command raises CanExecuteChanged
 * or when IsBusy or IsSelected change. Dispose detaches from the wrapped command.
 */
using System;
using System.Collections.Immutable;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace DorneBex.Wpf.ViewModels;

public partial class IconButtonViewModel : ViewModelBase
{
    private readonly Func<bool>? _canExecuteAction;
    private readonly ICommand? _command;
    private readonly Func<Task>? _commandAction;
    private object? _customContent;

    [ObservableProperty]
    private string _displayName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomContent))]
    private ButtonIcons _icon;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isPressed;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The list is immutable and swapped atomically, so adding or removing an interceptor never
    /// disturbs a Click already iterating the previous list.
    /// </summary>
    private ImmutableList<Func<Task>> _afterExecutedInterceptors = ImmutableList<Func<Task>>.Empty;

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private bool _observeIsPressed = true;

    public IconButtonViewModel(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        DisplayName = string.Empty;
    }
    public IconButtonViewModel(ICommand command, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _command = command;
        // The command now holds a reference to this view model until Dispose removes this handler.
        _command.CanExecuteChanged += WhenCommandCanExecuteChanged;

        DisplayName = string.Empty;
    }
    public IconButtonViewModel(Func<Task> command, Func<bool>? canExecute, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _commandAction = command;
        _canExecuteAction = canExecute;

        DisplayName = string.Empty;
    }
    public IconButtonViewModel(Func<Task> command, ILoggerFactory loggerFactory) :this(command, default, loggerFactory)
    {
    }


    public IRelayCommand Command
        => ClickCommand;

    public object? CustomContent
    {
        // This falls back to the icon value when no custom content is set. For example, a null
        // _customContent with an assigned Icon returns the boxed enum. The
        // NotifyPropertyChangedFor on Icon makes bindings re-read this.
        get => _customContent is null && Icon != ButtonIcons.NotAssigned ? Icon : _customContent;
        set => SetProperty(ref _customContent, value);
    }

    public event EventHandler? IsBusyChanged;
    public event EventHandler? IsSelectedChanged;

    private void WhenCommandCanExecuteChanged(object? sender, EventArgs e)
    {
        InvalidateCommand();
    }
    protected virtual Task OnClick()
    {
        if (_commandAction is not null)
        {
           var task = _commandAction.Invoke();
           // If the delegate returns a null task, control falls through to the wrapped command
           // instead of returning null.
           if (task is not null)
           {
               return task;
           }
        }

        if (_command is not null)
        {
            return _command.ExecuteAsync() ?? Task.CompletedTask;
        }

        return Task.CompletedTask;
    }
    protected virtual bool CanClick()
    {
        // A wrapped command takes priority over the delegate's can-execute function and is asked
        // with a null parameter.
        if (_command is not null)
        {
            return _command.CanExecute(null);
        }

        if (_commandAction is null)
        {
            // Invalid configuration
            return true;
        }

        if (_canExecuteAction is null)
        {
            return true;
        }
        return _canExecuteAction();
    }

    [RelayCommand(CanExecute = nameof(CanClick))]
    private async Task Click()
    {
        // ConfigureAwait(false) means OnClick's continuation and the interceptors may run off the
        // UI thread.
        await OnClick().ConfigureAwait(false);
        // foreach reads the field once, so interceptors added or removed during this click only
        // affect later clicks.
        foreach (var interceptor in _afterExecutedInterceptors)
        {
            await interceptor().ConfigureAwait(false);
        }
    }
    protected virtual void InvalidateCommand()
    {
        ClickCommand.InvalidateCanExecute();
    }
    public IDisposable InterceptAfterExecuted(Func<Task> interceptor)
    {
        ImmutableInterlocked.Update(ref _afterExecutedInterceptors, l => l.Add(interceptor));
        return Disposable.Create(interceptor, i =>
        {
            // Remove drops the first equal delegate, so registering the same delegate twice needs
            // two disposals to clear both.
            ImmutableInterlocked.Update(ref _afterExecutedInterceptors, l => l.Remove(i));
        });
    }
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        ObserveIsPressed = false;

        if (_command is not null)
        {
            _command.CanExecuteChanged -= WhenCommandCanExecuteChanged;
        }
    }
    protected virtual void RaiseIsBusyChanged()
        => IsBusyChanged?.Invoke(this, EventArgs.Empty);

    protected virtual void RaiseIsSelectedChanged()
        => IsSelectedChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The generated change hooks raise the matching event, then re-evaluate CanClick so the
    /// button's enabled state reflects the new flag.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        RaiseIsBusyChanged();
        InvalidateCommand();
    }
    partial void OnIsSelectedChanged(bool value)
    {
        RaiseIsSelectedChanged();
        InvalidateCommand();
    }
}
