/*
 * Drives a WPF button's Visibility from its command. The behavior watches the button's Command,
 * CommandParameter and CommandTarget, plus the current command's CanExecuteChanged event. Each
 * change funnels into UpdateCanExecute, which caches the result in _canExecute and then calls
 * UpdateVisibility. UpdateVisibility maps the ButtonVisibility mode and CollapseWhenCannotExecute
 * to Visible, Hidden or Collapsed. OnAttached creates the notifiers and applies the first
 * visibility, and OnDetaching removes the command handler and disposes the notifiers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Xaml.Behaviors;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;

namespace DorneBex.Wpf;

public class ButtonVisibilityBehavior : Behavior<ButtonBase>
{
    /// <summary>
    /// Holds the last CanExecute result. UpdateVisibility only reads this cache, so it must be
    /// refreshed through UpdateCanExecute before visibility is recomputed for a command change.
    /// </summary>
    private bool _canExecute;

    private PropertyChangeNotifier _commandChangeNotifier;
    private PropertyChangeNotifier _commandParameterChangeNotifier;
    private PropertyChangeNotifier _commandTargetChangeNotifier;

    public ButtonVisibility ButtonVisibility
    {
        get => (ButtonVisibility)GetValue(ButtonVisibilityProperty);
        set => SetValue(ButtonVisibilityProperty, value);
    }

    public bool CollapseWhenCannotExecute
    {
        get => (bool)GetValue(CollapseWhenCannotExecuteProperty);
        set => SetValue(CollapseWhenCannotExecuteProperty, value);
    }

    /// <summary>
    /// Returns false when there is no source or no command. A RoutedCommand is asked with the
    /// explicit target, or with the source itself when no target is set and the source is an
    /// IInputElement. Any other ICommand is asked with the parameter only and ignores the target.
    /// </summary>
    internal static bool CanExecuteCommandSource(ICommandSource commandSource)
    {
        var command = commandSource?.Command;
        if (command == null)
        {
            return false;
        }

        var commandParameter = commandSource!.CommandParameter;
        var commandTarget = commandSource.CommandTarget;

        if (command is RoutedCommand routedCommand)
        {
            if (commandTarget == null)
            {
                commandTarget = commandSource as IInputElement;
            }

            return routedCommand.CanExecute(commandParameter, commandTarget);
        }

        return command != null && command.CanExecute(commandParameter);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject.Command != null)
        {
            // CanExecuteChangedEventManager holds the handler weakly, so a long-lived command does
            // not keep the button and this behavior alive through the subscription.
            CanExecuteChangedEventManager.AddHandler(AssociatedObject.Command, WhenCanExecuteChanged);
        }

        _commandChangeNotifier = new PropertyChangeNotifier(AssociatedObject, ButtonBase.CommandProperty);
        _commandChangeNotifier.ValueChanged += WhenCommandChanges;
        _commandParameterChangeNotifier = new PropertyChangeNotifier(AssociatedObject, ButtonBase.CommandParameterProperty);
        _commandParameterChangeNotifier.ValueChanged += WhenCommandParameterChanges;
        _commandTargetChangeNotifier = new PropertyChangeNotifier(AssociatedObject, ButtonBase.CommandTargetProperty);
        _commandTargetChangeNotifier.ValueChanged += WhenCommandTargetChanges;
        // Applies the initial state at attach time, so the button does not wait for the first
        // change event before reflecting its command.
        UpdateCanExecute();
    }

    protected override void OnDetaching()
    {
        // Unhooks the weak handler from the command bound at this moment, matching the
        // subscription made in OnAttached or WhenCommandChanges.
        if (AssociatedObject.Command != null)
        {
            CanExecuteChangedEventManager.RemoveHandler(AssociatedObject.Command, WhenCanExecuteChanged);
        }

        _commandChangeNotifier.Dispose();
        _commandParameterChangeNotifier.Dispose();
        _commandTargetChangeNotifier.Dispose();
        base.OnDetaching();
    }

    private void UpdateCanExecute()
    {
        // Yields false when detached or when there is no command. Otherwise it delegates to
        // CanExecuteCommandSource with the button as the source, so CommandParameter and
        // CommandTarget are taken into account.
        _canExecute = AssociatedObject?.Command != null && CanExecuteCommandSource(AssociatedObject!);
        UpdateVisibility();
    }

    private void UpdateVisibility()
    {
        // Guards the call made by the CollapseWhenCannotExecute change callback, which can run
        // while no button is attached.
        if (AssociatedObject == null)
        {
            return;
        }
        Visibility visibility;
        switch (ButtonVisibility)
        {
            case ButtonVisibility.HasCommand:
                visibility = AssociatedObject.Command == null ? Visibility.Collapsed : Visibility.Visible;
                break;
            case ButtonVisibility.HasCommandAndCanExecute:
                if (AssociatedObject.Command != null)
                {
                    // When a command exists but cannot execute, Collapsed removes the button from
                    // layout if CollapseWhenCannotExecute is true, which is the default. Hidden
                    // keeps its space instead. For example, a disabled command with the flag false
                    // leaves a blank gap the size of the button.
                    visibility = _canExecute ? Visibility.Visible :
                      (CollapseWhenCannotExecute ? Visibility.Collapsed : Visibility.Hidden);
                } 
                else if (AssociatedObject.Command == null)
                {
                    // In this mode, a missing command always collapses the button, whatever
                    // CollapseWhenCannotExecute says.
                    visibility = Visibility.Collapsed;
                }
                else
                {
                    visibility = Visibility.Visible;
                }
                break;
            default:
                // Any other mode, including Default, forces Visible and ignores the command
                // entirely.
                visibility = Visibility.Visible;
                break;
        }

        AssociatedObject.Visibility = visibility;
    }
    #region DependencyProperties

    public static readonly DependencyProperty ButtonVisibilityProperty =
        DependencyProperty.Register(
            nameof(ButtonVisibility),
            typeof(ButtonVisibility),
            typeof(ButtonVisibilityBehavior),
            new PropertyMetadata(ButtonVisibility.Default));

    /// <summary>
    /// Changing the flag re-runs UpdateVisibility with the cached _canExecute, without asking the
    /// command again.
    /// </summary>
    public static readonly DependencyProperty CollapseWhenCannotExecuteProperty =
        DependencyProperty.Register(
            nameof(CollapseWhenCannotExecute),
            typeof(bool),
            typeof(ButtonVisibilityBehavior),
            new PropertyMetadata(true, (o, _) => (o as ButtonVisibilityBehavior)?.UpdateVisibility()));

    #endregion

    #region Event Handlers

    private void WhenCanExecuteChanged(object? sender, EventArgs e)
    {
        if (AssociatedObject == null)
        {
            return;
        }

        // CanExecuteChanged may be raised off the UI thread, but Visibility can only be set on the
        // button's dispatcher thread. So the update is marshalled there and waited for.
        if (!AssociatedObject.Dispatcher.CheckAccess())
        {
            AssociatedObject.Dispatcher.Invoke(UpdateCanExecute);
        }
        else
        {
            UpdateCanExecute();
        }
    }

    private void WhenCommandChanges(object? sender, EventArgs eventArgs)
    {
        if (AssociatedObject.Command != null)
        {
            // Subscribes the newly bound command so its CanExecuteChanged events reach this
            // behavior.
            CanExecuteChangedEventManager.AddHandler(AssociatedObject.Command, WhenCanExecuteChanged);
        }
        UpdateCanExecute();
    }

    private void WhenCommandParameterChanges(object? sender, EventArgs e)
    {
        // The parameter is passed to CanExecute, so a new value can flip the result.
        UpdateCanExecute();
    }

    private void WhenCommandTargetChanges(object? sender, EventArgs e)
    {
        // The target only affects RoutedCommand evaluation, but the state is re-evaluated for any
        // command type.
        UpdateCanExecute();
    }

    #endregion
}
