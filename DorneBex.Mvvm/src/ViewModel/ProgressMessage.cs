/*
 * Represents a progress dialog request that carries a status text and a Progress value and reports
 * changes to them through the ProgressChanged and StatusChanged events. When the caller passes a
 * CancellationTokenSource, the message becomes cancellable and TryCancelAndHide cancels it before
 * hiding. The appearing and disappearing callbacks forward to the ViewModel as well as to the base
 * class. While the dialog is visible, a WorkingMessage is shown alongside it and hidden again once
 * the dialog disappears. DisposeAsync hides the dialog, and only the first call has any effect.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Mvvm.ViewModel
{
   public partial class ProgressMessage : ScreenChangeMessage<ProgressViewModel>,
      IProgressNotifier, IAsyncDisposable
   {
      #region Private Attribs
      private int _disposed; // to make sure async dispose only called once
      private readonly CancellationTokenSource? _cancellationTokenSource;
      private WorkingMessage? _workingMessage;
      #endregion

      /// <summary>
      /// The generated Status setter only acts when the value differs; it then calls
      /// OnStatusChanged, which raises StatusChanged.
      /// </summary>
      [ObservableProperty]
      private string _status = string.Empty;

      /// <summary>
      /// Changed only through UpdateProgress; subscribers learn of new values from ProgressChanged.
      /// </summary>
      public Progress Progress
      {
         get;
         private set;
      } = Progress.Indeterminate;

      #region Constructors
      public ProgressMessage(
         string? status = null,
         Progress? progress = null,
         bool isBlocking = true,
         CancellationTokenSource? cancellationTokenSource = null,
         NotificationPriority priority = NotificationPriority.High)
         : base(ViewContext.None)
      {
         _cancellationTokenSource = new CancellationTokenSource();
         Priority = priority;
         Status = status ?? string.Empty;
         // Configures the request as a sliding-up dialog that the back action cannot dismiss.
         Type = ScreenRequestType.Dialog;
         IsBackPrevented = true;
         Animation = AnimationType.SlideUp;
         IsBlocking = isBlocking;
         Progress = progress ?? Progress.Indeterminate;
         _cancellationTokenSource = cancellationTokenSource;
         // Cancellable only when the caller supplied a CancellationTokenSource.
         IsCancellable = _cancellationTokenSource != null;
      }

      /// <summary>
      /// Called to create messages
      /// </summary>
      private ProgressMessage(Uri uri) : base(uri)
      {
      }
      #endregion

      public bool IsCancellable
      {
         get;
      }
      /// <summary>
      /// Stays false without a source, because CancellationToken.None is never cancelled.
      /// </summary>
      public bool IsCancelled => CancellationToken.IsCancellationRequested;
      public bool IsBlocking
      {
         get;
      }
      /// <summary>
      /// Whitespace counts as no status, so a status of "  " gives false.
      /// </summary>
      public bool HasStatus => !string.IsNullOrWhiteSpace(Status);
      /// <summary>
      /// Provides the route name used for the progress screen
      /// </summary>
      public string RouteName => "Progress";
      public async ValueTask DisposeAsync()
      {
         // Exchange returns the previous value, so only the first caller sees 0 and goes on; every
         // later call returns at once.
         if (Interlocked.Exchange(ref _disposed, 1) != 0)
         {
            return; // already disposed
         }

         await DisposeAsync(true).ConfigureAwait(false);
         GC.SuppressFinalize(this);
      }

      public CancellationToken CancellationToken => _cancellationTokenSource?.Token ?? CancellationToken.None;

      public void UpdateProgress(Progress progress)
      {
         // Set any instance level progress
         Progress = progress;

         // Raise our event handlers for anyone subscribed
         OnProgressChanged(new ProgressChangedEventArgs(progress));
      }

      /// <summary>
      /// Setting the same text twice raises StatusChanged once.
      /// </summary>
      public void UpdateStatus(string status)
      {
         Status = status;
      }

      public event EventHandler<ProgressChangedEventArgs>? ProgressChanged;
      public event EventHandler? StatusChanged;

      #region static methods
      /// <summary>
      /// Creates a message for the given uri
      /// </summary>
      public static ProgressMessage Create(Uri uri)
      {
         // Built only from the uri: IsCancellable and IsBlocking stay false, Status stays empty,
         // and Progress is Indeterminate.
         return new ProgressMessage(uri);
      }

      /// <summary>
      /// Show a progress screen
      /// </summary>
      public static async Task<ProgressMessage> ShowAsync(
         string? status = null,
         Progress? progress = null,
         bool isBlocking = true,
         CancellationTokenSource? cancellationTokenSource = null,
         NotificationPriority priority = NotificationPriority.High)
      {
         ProgressMessage msg = new(status, progress, isBlocking, cancellationTokenSource, priority);
         // Returns only after Show completes, so the caller gets a message that is already
         // displayed and can update or dispose it.
         await msg.Show().ConfigureAwait(false);
         return msg;
      }
      #endregion

      /// <summary>
      /// Called to hide progress
      /// </summary>
      public Task TryCancelAndHide()
      {
         _cancellationTokenSource?.Cancel();
         // IsCancelled is computed, so its change is announced by hand after cancelling.
         OnPropertyChanged(nameof(IsCancelled));
         return Hide();
      }

      /// <summary>
      /// The view model is refreshed before the base class reports the message as appeared.
      /// </summary>
      protected internal override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
      {
         // Refresh view model status binding
         await ViewModel.OnAppeared(this).ConfigureAwait(false);

         await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
      }

      protected internal override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
      {
         await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

         await ViewModel.OnAppearing(this).ConfigureAwait(false);

         // Ensure we display a background working indicator so it is contextual to view
         _workingMessage?.Hide();
         _workingMessage = WorkingMessage.Send(this);
      }
      
      protected internal override async Task OnDisappeared(IViewNavigation viewHost)
      {
         if (ViewModel != null)
         {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
         }

         await base.OnDisappeared(viewHost).ConfigureAwait(false);

         _workingMessage?.Hide();
      }

      protected internal override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
      {
         if (ViewModel != null)
         {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // If the view model vetoes closing, the base disappearing step is skipped.
            if (cancelEventArgs.Cancel)
            {
               return;
            }
         }

         await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
      }

      /// <summary>
      /// Disposing only hides the message.
      /// </summary>
      protected virtual async ValueTask DisposeAsync(bool disposing)
      {
         await Hide().ConfigureAwait(false);
      }

      #region protected methods
      protected virtual void OnProgressChanged(ProgressChangedEventArgs e)
      {
         ProgressChanged?.Invoke(this, e);
      }

      protected virtual void RaiseStatusChanged()
      {
         StatusChanged?.Invoke(this, EventArgs.Empty);
      }
      #endregion

      #region private methods
      partial void OnStatusChanged(string value)
      {
         RaiseStatusChanged();
      } 
      #endregion
   }
}
