/*
 * Holds a progress value and status text for binding, set by callers through UpdateProgress and
 * UpdateStatus. Progress starts as indeterminate. It offers no cancel command and always reports
 * itself as not cancellable, whatever token it holds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace DorneBex.Mvvm.ViewModel;

public partial class ProgressNotifierViewModel : ViewModelBase, IProgressViewModel, IProgressNotifier
{
    /// <inheritdoc />
    public CancellationToken CancellationToken { get; }

    [ObservableProperty]
    private bool _hasStatus;

    [ObservableProperty]
    private Progress _progress;

    /// <inheritdoc />
    public ICommand? CancelCommand => null;

    /// <inheritdoc />
    public bool IsCancellable => false;

    /// <inheritdoc />
    [ObservableProperty]
    private string? _status;

    public ProgressNotifierViewModel(CancellationToken cancellationToken)
    {
        CancellationToken = cancellationToken;
        Progress = Progress.Indeterminate;
    }

    /// <summary>
    /// Same start state as the public constructor, but passes a logger to the base view model.
    /// </summary>
    protected ProgressNotifierViewModel(CancellationToken cancellationToken, ILogger<ProgressNotifierViewModel> logger) : base(logger)
    {
        CancellationToken = cancellationToken;
        Progress = Progress.Indeterminate;
    }

    /// <inheritdoc />
    public void UpdateProgress(Progress progress) => Progress = progress;

    /// <inheritdoc />
    public void UpdateStatus(string? status)
    {
        Status = status;
        // False for both null and empty text, so a blank status is treated as no status.
        HasStatus = !string.IsNullOrEmpty(status);
    }
}
