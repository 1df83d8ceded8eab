/*
 * Coordinates which screen and which dialog a presenter displays, keeping covered or outranked
 * requests in per-priority back queues for screens and dialogs. ShowView runs a request's
 * appearing hook, then ShowScreen or ShowDialog either presents it, pushing the covered one to the
 * front of its queue, or queues it behind a higher-ranked one. HideView runs the disappearing
 * hook, which can cancel, then hides the request and presents the next queued one; NavigateBack
 * and NavigateHome drive HideView. Views are cached per message through weak references. Shows,
 * completed hides and notification changes refresh NavigateBackCommand and usually raise
 * ScreenChanged.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Windows.Input;

namespace DorneBex.Mvvm;

public partial class ViewHost : IViewHost, IViewNavigation
{
	/// <summary>
	/// Dialogs waiting to be shown, one list per priority; index 0 of each list is the next one
	/// popped, and a covered dialog is inserted there.
	/// </summary>
	private readonly Dictionary<NotificationPriority, List<ScreenRequest>> _dialogMessages;
	private readonly IViewFactory _factory;
	private readonly ILogger _logger;
	/// <summary>
	/// Screens waiting to be shown, one list per priority; index 0 is popped first and a covered
	/// screen is inserted there, so back navigation returns to it.
	/// </summary>
	private readonly Dictionary<NotificationPriority, List<ScreenRequest>> _messages;
	private readonly UserNotificationViewModel _notifications;
	private readonly IViewPresenter _presenter;
	/// <summary>
	/// The weak reference lets an unused view be collected; an expired entry is refilled with
	/// SetTarget rather than replaced, and the hide paths remove the entry for the message they
	/// hide.
	/// </summary>
	private readonly Dictionary<ScreenChangeMessage, WeakReference<IView>> _views = new();
	/// <summary>
	/// Set only through Current, so the event subscriptions on the old and new screen stay matched.
	/// </summary>
	private ScreenRequest? _current;
	/// <summary>
	/// Shown over Current; while navigating home it can hold a promoted dialog that was never
	/// presented.
	/// </summary>
	private ScreenRequest? _currentDialog;
	private bool _showUserNotifications;
	
	/// <summary>
	/// When true, NavigateHome and the home path of HideView leave one stack entry in place; when
	/// false they empty the stack.
	/// </summary>
	public bool HomeIsOnStack { get; set; } = true;
	
	public ViewHost(IViewFactory factory, IViewPresenter presenter, IViewModelLocator locator, ILogger logger,
		bool showUserNotifications = true)
	{
		_factory = factory ?? throw new ArgumentNullException(nameof(factory));
		_presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		// Each priority gets its list up front, so the indexers in the queue helpers find a list
		// for High, Normal and Low without a key check.
		_messages = new Dictionary<NotificationPriority, List<ScreenRequest>>
		{
			{ NotificationPriority.High, new List<ScreenRequest>() },
			{ NotificationPriority.Normal, new List<ScreenRequest>() },
			{ NotificationPriority.Low, new List<ScreenRequest>() }
		};
		_dialogMessages = new Dictionary<NotificationPriority, List<ScreenRequest>>
		{
			{ NotificationPriority.High, new List<ScreenRequest>() },
			{ NotificationPriority.Normal, new List<ScreenRequest>() },
			{ NotificationPriority.Low, new List<ScreenRequest>() }
		};
		_notifications = locator.GetViewModel<UserNotificationViewModel>(ViewContext.Application);
		// Assigned last because the setter uses _notifications. The field starts false, so passing
		// true runs the subscribe branch, while passing false returns early and never touches the
		// presenter.
		ShowUserNotifications = showUserNotifications;
	}

	public bool ShowUserNotifications
	{
		get => _showUserNotifications;
		set
		{
			if (value == _showUserNotifications) return;
			_showUserNotifications = value;

			if (_showUserNotifications)
			{
				// Removing first keeps the handler from being attached twice.
				_notifications.IsVisibleChanged -= WhenNotificationVisibilityChanges;
				_notifications.IsVisibleChanged += WhenNotificationVisibilityChanges;
				UpdateNotification();
			}
			else
			{
				// Hiding detaches the handler, so later visibility changes do not show the content
				// again until notifications are turned back on.
				_notifications.IsVisibleChanged -= WhenNotificationVisibilityChanges;
				UpdateNotification(forceHide: true);
			}
		}
	}

	public bool HasDialog => _currentDialog != null;

	/// <summary>
	/// Moves the subscriptions from the old screen to the new one, so only the visible screen's
	/// Title changes raise InvalidateTitle and only its message's Invalidate refreshes the back
	/// command; dialog view models are never subscribed.
	/// </summary>
	private ScreenRequest? Current
	{
		get => _current;
		set
		{
			if (_current?.ViewModel != null) _current.ViewModel.PropertyChanged -= OnCurrentViewModelPropertyChanged;
			if (_current != null) _current.Message.Invalidate -= OnMessageInvalidate;
			_current = value;
			if (_current?.ViewModel != null) _current.ViewModel.PropertyChanged += OnCurrentViewModelPropertyChanged;
			if (_current != null) _current.Message.Invalidate += OnMessageInvalidate;
		}
	}

	public Task ShowView(ScreenRequest request)
	{
		if (request.ViewModel == null)
			throw new InvalidOperationException("Viewmodel must be set on screen request before calling show view");

		return InternalShowView(request, false);
	}

	public Task HideView(ScreenRequest screenRequest)
	{
		return HideView(screenRequest, false);
	}

	public virtual void RaiseInvalidateTitle()
	{
		InvalidateTitle?.Invoke(this, EventArgs.Empty);
	}

	public string? Title => TryGetViewTitle(out var result) ? result : null;

	/// <summary>
	/// A visible notification alone counts as a view, even with no screen or dialog.
	/// </summary>
	public bool HasView => Current != null || _currentDialog != null || _notifications.IsVisible;
	
	public ScreenChangeMessage? CurrentScreen => _currentDialog?.Message ?? Current?.Message;

	/// <summary>
	/// Counts the current screen plus every queued screen and dialog, but not the current dialog.
	/// Example: a current screen, one queued Normal screen and one queued Low dialog give 1 + 1 + 1
	/// = 3.
	/// </summary>
	public int ViewStackCount
	{
		get
		{
			var count = Current != null ? 1 : 0;
			foreach (var messages in _dialogMessages)
				count += messages.Value.Count;
			foreach (var messages in _messages)
				count += messages.Value.Count;
			return count;
		}
	}

	public IReadOnlyList<ScreenChangeMessage> Stack => GetCurrentViewStack();

	public event EventHandler? InvalidateTitle;

	public bool IsNotificationVisible => _notifications.IsVisible;

	/// <summary>
	/// Only the current screen's view model supplies a title, so with only a dialog or notification
	/// up, or an untitled view model, this returns false although HasView is true.
	/// </summary>
	public bool TryGetViewTitle(out string? title)
	{
		if (!HasView)
		{
			title = null;
			return false;
		}

		if (Current?.ViewModel is ITitledScreenViewModel titledVm)
		{
			title = titledVm.Title;
			return true;
		}

		title = null;
		return false;
	}

	public void NotifyClosing()
	{
		RaiseClosing();
	}

	public event EventHandler? Closing;
	
	public event EventHandler? ScreenChanged;

	public void Register<TViewModel, TView>()
		where TViewModel : ViewModelBase
		where TView : IView
	{
		_factory.Register<TViewModel, TView>();
	}

	public bool IsNavigatingHome { get; private set; }

	/// <summary>
	/// IsNavigatingHome stays true for the whole loop so HideDialog does not present promoted
	/// dialogs, and the finally resets it even if a hide throws.
	/// </summary>
	public async Task<bool> NavigateHome()
	{
		try
		{
			IsNavigatingHome = true;

			var args = new BackNavigationArgs();
			var failedToNavigateBack = 0;
			// Stops at one entry when home is kept, else at zero; NavigateBack gets navigatingHome
			// true, which skips the view model's own back handling.
			while (ViewStackCount > (HomeIsOnStack ? 1 : 0))
			{
				var result = await NavigateBack(args, true);
				if (result == false)
				{
					_logger.LogWarning("Failed to navigate back when navigating home");
					return false;
				}
				// The counter resets after each success, so five null results in a row end with
				// false: counts 1 to 4 continue, 5 fails.
				if (result == null)
				{
					failedToNavigateBack++;
					_logger.LogWarning("Back navigation was indeterminant");
					if (failedToNavigateBack <= 4)
						continue;
					_logger.LogError("Failed to navigate home");
					return false;
				}
				failedToNavigateBack = 0;
			}

			InvalidateCommands();
			return true;
		}
		finally
		{
			IsNavigatingHome = false;
		}
	}

	/// <summary>
	/// A cancelled hide returns false before the try, so it changes no state and refreshes nothing.
	/// </summary>
	internal async Task<bool> HideView(ScreenRequest screenRequest, bool navigatingHome)
	{
		_logger.LogInformation("Hide requested for {0}", screenRequest.Message.GetType().Name);

		var args = new CancelEventArgs();
		await screenRequest.OnDisappearing(this, screenRequest.ViewModel, false, args);
		if (args.Cancel)
		{
			_logger.LogWarning("Hide request was cancelled");
			return false;
		}

		try
		{
			if (screenRequest.Type == ScreenRequestType.Dialog)
				return await HideDialog(screenRequest);

			await _presenter.HideView(screenRequest);

			// A queued screen that is not showing is only dropped from its queue, matched by
			// message reference.
			if (screenRequest != Current)
			{
				foreach (var message in _messages)
				{
					var inner = message.Value?.FirstOrDefault(m => ReferenceEquals(m.Message, screenRequest.Message));
					if (inner != null)
						message.Value!.Remove(inner);
				}

				return true;
			}

			Current = null;

			var nextMessage = GetNextMessage();
			if (nextMessage != null)
			{
				// While navigating home, the popped screen is hidden as well unless it is the last
				// entry of a kept home. Example: current A over queued Home with HomeIsOnStack
				// true; after Current is cleared and Home popped, ViewStackCount is 0, so Home is
				// not hidden and is shown again as a reshow.
				if (navigatingHome)
				{
					if (!HomeIsOnStack || ViewStackCount > 1)
					{
						_logger.LogDebug("Auto hiding {0} to navigate home", nextMessage.Message?.GetViewModelType().Name);
						// Current is null here, so the recursive call takes the not-current path
						// for the popped screen, running its disappearing hook and the presenter
						// hide.
						var navigatedHome = await HideView(nextMessage, true).ConfigureAwait(false);
						if (!navigatedHome)
						{
							_logger.LogError("Failed to hide all screens while navigating back to home screen");
							return false;
						}
					}

					if (HomeIsOnStack && (ViewStackCount == 0 || (ViewStackCount == 1 && CurrentScreen == null)))
						await InternalShowView(nextMessage, true).ConfigureAwait(false);
				}
				else
				{
					await InternalShowView(nextMessage, true).ConfigureAwait(false);
				}
			}
			else
			{
				_logger.LogWarning("No more views to display in view host");
				await ViewContextHub.CleanViewContext(this, ViewContext.CleanOnMain);
			}
			
			return true;
		}
		finally
		{
			// Runs for every hide past the hook, dialog hides and false results included. If
			// CurrentScreen still names the hidden message, ScreenChanged and OnDisappeared are
			// skipped; otherwise OnDisappeared runs on the thread pool and is awaited.
			_views.Remove(screenRequest.Message);
			InvalidateCommands();
			if (CurrentScreen != screenRequest.Message)
			{
				RaiseScreenChanged();
				await Task.Run(() => screenRequest.OnDisappeared(this)).ConfigureAwait(false);
				_logger.LogInformation("{0} hidden", screenRequest.Message.GetType().Name);
			}
			else
			{
				_logger.LogWarning("{0} did not hide when requested", screenRequest.Message?.GetViewModelType().Name);
				_logger.LogError("Failed to hide screen");
			}
		}
	}

	protected virtual void RaiseClosing()
	{
		Closing?.Invoke(this, EventArgs.Empty);
	}

	protected virtual void RaiseScreenChanged()
	{
		ScreenChanged?.Invoke(this, EventArgs.Empty);
	}

	private List<ScreenChangeMessage> GetCurrentViewStack()
	{
		var list = new List<ScreenChangeMessage>();
		// Screen queues come first, each priority list in descending key order, then dialog
		// queues; the current message, dialog before screen, is appended last unless already
		// listed.
		list.AddRange(_messages.OrderByDescending(v => v.Key).SelectMany(m => m.Value.Select(r => r.Message)));
		list.AddRange(
			_dialogMessages.OrderByDescending(v => v.Key).SelectMany(m => m.Value.Select(r => r.Message)));
		if (CurrentScreen != null && !list.Contains(CurrentScreen))
			list.Add(CurrentScreen);
		return list;
	}

	/// <summary>
	/// Takes from High, then Normal, then Low, removing the front entry of the first non-empty
	/// list.
	/// </summary>
	private ScreenRequest? GetNextDialogMessage()
	{
		return GetNextDialogMessage(NotificationPriority.High) ??
			GetNextDialogMessage(NotificationPriority.Normal) ??
			GetNextDialogMessage(NotificationPriority.Low);
	}

	private ScreenRequest? GetNextDialogMessage(NotificationPriority priority)
	{
		if (_dialogMessages[priority].Count > 0)
		{
			var screenRequest = _dialogMessages[priority][0];
			_dialogMessages[priority].RemoveAt(0);
			return screenRequest;
		}

		return null;
	}

	/// <summary>
	/// Same order as the dialog queues, applied to the screen queues.
	/// </summary>
	private ScreenRequest? GetNextMessage()
	{
		return GetNextMessage(NotificationPriority.High) ??
			GetNextMessage(NotificationPriority.Normal) ??
			GetNextMessage(NotificationPriority.Low);
	}

	private ScreenRequest? GetNextMessage(NotificationPriority priority)
	{
		if (_messages[priority].Count > 0)
		{
			var screenRequest = _messages[priority][0];
			_messages[priority].RemoveAt(0);
			return screenRequest;
		}

		return null;
	}

	/// <summary>
	/// Hiding the visible dialog promotes the next queued one. While navigating home it becomes
	/// _currentDialog without being presented, where NavigateBack takes it before any screen;
	/// otherwise ShowDialog presents it directly, without the appearing or appeared hooks.
	/// </summary>
	private async Task<bool> HideDialog(ScreenRequest screenRequest)
	{
		if (_currentDialog != null && ReferenceEquals(_currentDialog.Message, screenRequest.Message))
		{
			_currentDialog = null;
			await _presenter.HideDialog(screenRequest);
			_views.Remove(screenRequest.Message);
			var request = GetNextDialogMessage();
			if (request != null)
			{
				if (IsNavigatingHome)
				{
					_logger.LogWarning("Returning home, so dialog {0} will not be shown",
						request.Message?.GetViewModelType().Name);
					_currentDialog = request;
				}
				else
				{
					await ShowDialog(request);
				}
			}

			return true;
		}
		else
		{
			// See if in stack
			if (_dialogMessages[screenRequest.Message.Priority].Remove(screenRequest))
			{
				_logger.LogDebug("Hiding dialog message {0} that was in the back stack",
					screenRequest.Message?.GetViewModelType().Name);
				_views.Remove(screenRequest.Message);
				return true;
			}

			// The first removal uses List.Remove's equality; this lookup matches by message
			// reference, for a hide sent with a different request carrying the same message, and
			// returns whether that match was removed.
			if (_dialogMessages[screenRequest.Message.Priority].Count > 0)
			{
				var matchingRequest = _dialogMessages[screenRequest.Message.Priority]
					.FirstOrDefault(s => ReferenceEquals(s.Message, screenRequest.Message));
				_logger.LogWarning(
					"Found matching screen request message that came via a different screen request");
				_views.Remove(screenRequest.Message);

				return _dialogMessages[screenRequest.Message.Priority].Remove(matchingRequest!);
			}

			_logger.LogWarning(
				"Received a hide message from {Message}:{HashCode}:{ViewModel} that wasn't found and isn't currently visible. {Count} exist",
				screenRequest.Message, screenRequest.Message.GetHashCode(), screenRequest.Message.GetViewModelType().Name,
				_messages[screenRequest.Message.Priority].Count);
		}

		return false;
	}

	/// <summary>
	/// Shows a screen or a dialog between its appearing and appeared hooks. isReshow is true when a
	/// queued screen comes back because the one above it was hidden.
	/// </summary>
	private async Task InternalShowView(ScreenRequest request, bool isReshow)
	{
		_logger.LogInformation("Show requested for {0}", request.Message.GetType().Name);

		var viewModel = request.ViewModel;
		await request.OnAppearing(this, viewModel, isReshow);

		// The appearing hook has already run, but OnAppeared follows only when the request was
		// presented; a request left waiting in a queue gets no appeared hook here.
		bool shown;
		try
		{
			if (request.Type == ScreenRequestType.Dialog)
			{
				await ShowDialog(request);
				// A dialog of lower priority than the visible one only waits in its queue.
				shown = ReferenceEquals(_currentDialog, request);
			}
			else
			{
				shown = await ShowScreen(request);
			}
		}
		finally
		{
			// Commands and ScreenChanged are refreshed even if presenting throws.
			InvalidateCommands();
			RaiseScreenChanged();
		}

		if (shown)
		{
			await request.OnAppeared(this, viewModel, isReshow);
			_logger.LogInformation("{0} shown", request.Message.GetType().Name);
		}
	}

	private async Task<bool> ShowScreen(ScreenRequest request)
	{
		var viewModel = request.ViewModel;
		// A message shown again is taken out of the back stack so it is never queued twice.
		foreach (var messages in _messages)
			messages.Value.Remove(request);

		// Showing the same message again skips the ranking and only rebinds. Otherwise the enum
		// comparison decides: less than or equal covers the current screen, greater appends the
		// request to its queue and returns false.
		if (Current != null && !ReferenceEquals(Current.Message, request.Message))
		{
			// As with dialogs, an equal or higher-priority screen covers the shown one, which goes
			// to the front of its queue so back navigation returns to it.
			if (request.Message.Priority <= Current.Message.Priority)
			{
				_messages[Current.Message.Priority].Insert(0, Current);
			}
			else
			{
				_logger.LogInformation("The current screen {CurrentViewModel} has a higher priority than {ViewModel}",
					Current.ViewModel, viewModel);
				_messages[request.Message.Priority].Add(request);
				return false;
			}
		}

		IView view;
		// When TryGetValue fails, reference is null, so a new weak reference is stored; a live
		// cached view is reused and marks the request as a reshow.
		if (!_views.TryGetValue(request.Message, out var reference) || !reference.TryGetTarget(out view))
		{
			view = null!;
		}

		if (view == null)
		{
			view = _factory.GetViewForViewModel(request.Message.GetViewModelType());
			if (reference != null)
				reference.SetTarget(view);
			else
				_views[request.Message] = new WeakReference<IView>(view);
		}
		else
			request.IsReshow = true;

		// Binding runs synchronously on the presenter's dispatcher, and a ViewWrapper is unwrapped
		// so the presenter gets the inner view.
		_presenter.Dispatcher.Invoke(() => view.BindViewModel(viewModel));
		object screen = view is ViewWrapper wrapper ? wrapper.View : view;
		await _presenter.ShowView(screen, request);

		// Current changes only after the presenter has shown the view.
		Current = request;
		return true;
	}

	private async Task ShowDialog(ScreenRequest request)
	{
		var viewModel = request.ViewModel;
		// The new dialog covers the visible one when its priority is less than or equal; otherwise
		// it waits at the end of its queue and nothing is presented, which InternalShowView
		// detects because _currentDialog is unchanged.
		if (_currentDialog != null)
		{
			if (request.Message.Priority <= _currentDialog.Message.Priority)
			{
				_dialogMessages[_currentDialog.Message.Priority].Insert(0, _currentDialog);
				_logger.LogInformation(
					"Replacing existing overlay {CurrentViewModel}:{CurrentHashCode} with {ViewModel}:{HashCode}",
					_currentDialog.Message.GetViewModelType(), _currentDialog.Message.GetHashCode(),
					viewModel.GetType(), request.Message.GetHashCode());
			}
			else
			{
				_logger.LogInformation(
					"The current dialog {CurrentViewModel} has a higher priority than {ViewModel}",
					_currentDialog.ViewModel, viewModel);
				_dialogMessages[request.Message.Priority].Add(request);
				return;
			}
		}

		IView view;
		if (!_views.TryGetValue(request.Message, out var reference) || !reference.TryGetTarget(out view))
		{
			view = null!;
		}

		if (view == null)
		{
			view = _factory.GetViewForViewModel(request.Message.GetViewModelType());
			if (view == null)
				throw new ArgumentNullException(nameof(viewModel), $"Failed to find a view for view model '{viewModel}'");

			// See if there's an existing weak reference that's expired and reused
			if (reference != null)
				reference.SetTarget(view);
			else
				_views[request.Message] = new WeakReference<IView>(view);
		}
		else
			// If we had to get a new view, it hasn't been hidden only to be shown later
			request.IsReshow = true;

		_presenter.Dispatcher.Invoke(() => view.BindViewModel(viewModel));
		object screen = view is ViewWrapper wrapper ? wrapper.View : view;
		await _presenter.ShowDialog(screen, request);

		_currentDialog = request;
	}

	/// <summary>
	/// The target is the dialog, else the screen, else the next queued screen, which GetNextMessage
	/// removes from its queue first. Unless navigating home, a screen view model that allows it may
	/// handle back itself; when it sets Handled, DidNavigate is the result and nothing is hidden.
	/// </summary>
	private async Task<bool?> NavigateBack(BackNavigationArgs? args, bool navigatingHome = false)
	{
		var screenRequest = _currentDialog ?? Current ?? GetNextMessage();
		if (screenRequest == null)
		{
			_logger.LogWarning("Nothing to navigate back on. CLOSE APP?");
			return false;
		}

		var viewModel = screenRequest.ViewModel;
		var screenViewModel = viewModel as IScreenViewModel;
		if (navigatingHome == false && screenViewModel != null && screenViewModel.CanNavigateBack())
		{
			args ??= new BackNavigationArgs();
			await screenViewModel.OnNavigateBack(args);
			if (args.Handled)
			{
				_logger.LogDebug("Back navigation handled by {0}", screenViewModel);
				return args.DidNavigate;
			}
		}

		return await HideView(screenRequest, navigatingHome);
	}

	private void InvalidateCommands()
	{
		NavigateBackCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	/// Checks run in order: IsBackRequired on the top message enables back even over a
	/// notification; a visible notification, or no dialog and no screen, disables it;
	/// IsBackPrevented on the dialog or the screen beneath it disables it.
	/// </summary>
	public bool CanNavigateBack()
	{
		if (CurrentScreen?.IsBackRequired == true)
			return true;

		if (IsNotificationVisible)
			return false;
		
		if (_currentDialog == null && Current == null)
			return false;

		return !(_currentDialog?.Message.IsBackPrevented == true || Current?.Message.IsBackPrevented == true);
	}

	/// <summary>
	/// The toolkit generates NavigateBackCommand from this method with CanNavigateBack as its
	/// can-execute check; InvalidateCommands asks it to re-query.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanNavigateBack))]
	private Task NavigateBack()
	{
		return NavigateBack(null);
	}

	ICommand IViewNavigation.NavigateBackCommand => NavigateBackCommand;

	private void OnCurrentViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ITitledScreenViewModel.Title))
			RaiseInvalidateTitle();
	}

	private void OnMessageInvalidate(object? sender, EventArgs e)
	{
		InvalidateCommands();
	}

	private void WhenNotificationVisibilityChanges(object? sender, EventArgs e)
	{
		UpdateNotification();
	}

	/// <summary>
	/// A visible notification gets a new factory view bound on each call; otherwise the presenter's
	/// content is cleared. Commands are refreshed because notification visibility feeds
	/// CanNavigateBack and HasView.
	/// </summary>
	private void UpdateNotification(bool forceHide = false)
	{
		object? content = null;
		if (_notifications.IsVisible && !forceHide)
		{
			var view = _factory.GetViewForViewModel(_notifications.GetType());
			view.BindViewModel(_notifications);
			content = view;
		}
		_presenter.NotificationContent = content;
		RaiseScreenChanged();
		InvalidateCommands();
	}
}
