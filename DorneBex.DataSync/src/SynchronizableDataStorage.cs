/*
 * Adds cloud synchronisation to the local data storage: it pushes queued table operations and
 * attachment blobs, pulls remote changes, and keeps pending push and pull counters that drive
 * SyncStateChanged. SynchronizeAsync is the central path. It checks its guards and takes a
 * single-slot semaphore, then pushes the tables in a fixed order through an auth circuit breaker.
 * It then pulls tables and recovers and uploads attachments, and finally raises SyncCompleted with
 * per-table change counts. Push failures go through HandleSyncErrors and ReQueueItem, which
 * requeue, rewrite or discard queued operations. Close and CloseCoordinatedAsync cancel a running
 * sync and reset the shared sync state before the base class closes the store.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Azure;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync.CloudSync;
using DorneBex.DataSync.Exceptions;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync;

public partial class SynchronizableDataStorage : DataStorage, ISynchronizableDataStorage, IBlobStorageClient
{
    /// <summary>
    /// Maps entity types to their offline tables. SetupSyncStorageAfterOpen refills it after each
    /// cloud open; PullTables and GetPendingPullCount iterate its values, and PullTable&lt;T&gt;
    /// looks a table up by type. While it is empty, PullTables pulls nothing and PullTable&lt;T&gt;
    /// is a no-op.
    /// </summary>
    private readonly Dictionary<Type, IOfflineTable> _offlineTables = new();

    /// <summary>
    /// Counts requeue attempts per item id. ReQueueItem reads and bumps it to decide when to try
    /// the trait-data fix or an orphan discard, and when to give up. It is emptied when every table
    /// pushes completely, on Close and on each cloud setup.
    /// </summary>
    private Dictionary<string, int> _pushItemRetryTracker = new();

    /// <summary>
    /// Table names kept when only template data is pulled (PullTemplateAsync); every other offline
    /// table is skipped in that mode.
    /// </summary>
    private readonly List<string> templateTableNames = ["uinta_user", "uinta_record_type", "uinta_trait", "uinta_record_type_trait", "uinta_template_data"];

    /// <summary>
    /// Per-table pull state as (TotalPending, LocalChangeCount). ShouldPullTable seeds the total
    /// and IncrementPullCount bumps the local count from progress events. SynchronizeAsync turns it
    /// into the SyncCompleted change map and clears it.
    /// </summary>
    private readonly ConcurrentDictionary<string, PullSyncInfo> _pullSyncChanges = new();

    // Record ids stored by the pull currently in progress. Consulted after the pull to clean up links whose
    // records the pull deleted.
    private readonly ConcurrentDictionary<string, byte> _pulledRecordIds = new();

    /// <summary>
    /// One authorization handler per client kind (data sync, REST, blob storage, geodatabase
    /// conversion), created by GetOrCreateAuthHandler and disposed by Close or, for the data sync
    /// client, by CloseDataSyncClient.
    /// </summary>
    private readonly Dictionary<AuthClient, ProjectAuthorizationDelegatingHandler> _authClientHandlers = new();

    /// <summary>
    /// Backing value of PendingPullOperations; null means no current count. GetPendingPullCount
    /// writes it directly and raises SyncStateChanged itself when the value changes.
    /// </summary>
    private long? _pendingPullOperations;

    private IBlobStorageClient? _blobStorageClient;

    /// <summary>
    /// Supplied by the Open and Create overloads for cloud projects, and read by
    /// GetHttpMessageHandlers and OnOfflineStoreInitialized. Close does not clear it.
    /// </summary>
    private IAuthorizationTokenProvider? _authorizationTokenProvider;

    private PendingPullTrackingService? _pendingPullTrackingClient;

    /// <summary>
    /// Single-slot lock that serialises syncs, the locking BatchUpsert and CloseCoordinatedAsync.
    /// WaitToSync only takes it briefly to learn when the running sync has let go.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1);

    /// <summary>
    /// Token source of the sync that holds the lock, so that Close can cancel it. A sync clears it
    /// in its finally block only if it still points at that sync's own source.
    /// </summary>
    private CancellationTokenSource? _syncTokenSource;

    // Set when the storage starts closing/disposing. Checked at the start of a sync after taking the sync lock so a
    // sync that queued while the store is being torn down never touches the offline store.
    private volatile bool _closing;

    // Bound on how long Close waits for an in-flight sync's lock before giving up.
    private static readonly TimeSpan CloseSyncLockTimeout = TimeSpan.FromSeconds(30);

    // After cancelling an in-flight sync, Close waits for that sync to finish before closing the store, so the sync
    // does not keep executing against a store that is being closed. Bounded to avoid hanging behind a wedged sync.
    private static readonly TimeSpan SyncInProgressDrainTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The drain loop re-checks SyncInProgress at this interval, so a full drain takes about 200
    /// polls before it gives up.
    /// </summary>
    private static readonly TimeSpan SyncInProgressPollInterval = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Restarted when a pull-bearing sync starts and again when PullTables finishes, and reset by
    /// Close. LastSync reads it.
    /// </summary>
    private readonly Stopwatch _syncTimer = new();

    private bool _syncingPaused;

    /// <summary>
    /// Retry settings for the licensed-token preflight before a push and for the token request made
    /// after an authentication failure.
    /// </summary>
    private static readonly ResilienceOptions SyncTokenPreflightResilienceOptions = new ResilienceOptions(2, 500, 0, 0);

    /// <summary>
    /// Wraps each table push. Open and Create can swap in a breaker from the caller; the swapped-in
    /// breaker stays in use for later opens until it is replaced again.
    /// </summary>
    private SyncAuthCircuitBreaker _authCircuitBreaker = new SyncAuthCircuitBreaker();

    public SynchronizableDataStorage(ILogger logger)
        : base(logger)
    {
    }

    /// <summary>
    /// Raised only by HandleSyncErrors, and only when some failures must be shown to the user and
    /// the push status is Aborted. Handlers may set Handled or a HandlingTask, which is awaited.
    /// </summary>
    public event EventHandler<SyncFailedEventArgs>? SyncFailed;
    /// <summary>
    /// Raised in SynchronizeAsync's finally block by every sync that gets past the guards and the
    /// queued-sync wait, including failed ones, and also by SyncUserTable.
    /// </summary>
    public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;
    /// <summary>
    /// Raised whenever a counter, data, pause state or sync flag changes, so listeners can re-read
    /// pending counts and SyncInProgress.
    /// </summary>
    public event EventHandler? SyncStateChanged;

    public IGeodatabaseConversionClient? GeodatabaseConversionClient { get; private set; } = null!;

    /// <summary>
    /// Reads MaxValue while the timer is stopped, that is before the first pull-bearing sync or
    /// after Close, so WaitToSync's "synced under a minute ago" test cannot pass then.
    /// </summary>
    public TimeSpan LastSync => _syncTimer.IsRunning ? _syncTimer.Elapsed : TimeSpan.MaxValue;

    /// <summary>
    /// Offline-only projects never report pending push data, whatever the counters hold.
    /// </summary>
    public bool HasPendingPushData => !IsOfflineOnly && (PendingPushOperations > 0 || PendingAttachmentPushOperations > 0);

    /// <summary>
    /// Set before the sync lock is awaited, so it is also true while a sync is still queued on the
    /// lock. It is cleared only after SyncCompleted handlers have finished.
    /// </summary>
    public bool SyncInProgress { get; private set; }

    public bool SyncingPaused
    {
        get => _syncingPaused;
        set
        {
            // Only a real change logs. Only resuming raises SyncStateChanged, so listeners can
            // start the syncs they held back.
            if (value != _syncingPaused)
            {
                Logger.LogInformation(value ? "Pausing cloud syncs." : "Resuming cloud syncs");
                _syncingPaused = value;
                if (!value)
                    RaiseSyncStateChanged();
            }
        }
    }

    protected override void OnSaveTransactionCompleted(object? sender, EventArgs e)
    {
        // A completed save transaction may have added queued operations, so listeners are told to
        // re-read PendingPushOperations.
        base.OnSaveTransactionCompleted(sender, e);
        RaiseSyncStateChanged();
    }

    /// <summary>
    /// Set from a SQL count by InvalidatePendingPushAttachments and decremented after each
    /// successful upload in PushAttachments.
    /// </summary>
    public long PendingAttachmentPushOperations { get; private set; }
    public long PendingPushOperations
    {
        get
        {
            try
            {
                // Read live from the sync client's operation queue; a missing client counts as
                // zero.
                return DataSyncClient?.PendingOperations ?? 0;
            }
            catch (NullReferenceException)
            {
                Logger.LogWarning("DataSyncClient is null when getting pending push operations");
                return 0;
            }
        }
    }

    public long? PendingPullOperations
    {
        get
        {
            // Before the store is open this reports zero rather than null.
            if (!IsInitialized)
                return 0;

            // While a pull is in flight, derive the live count from the per-table pending pulls of the current pull
            // rather than from the shared running total.
            if (!_pullSyncChanges.IsEmpty && _pendingPullOperations is > 0)
            {
                // Each table contributes TotalPending minus LocalChangeCount, or nothing when
                // TotalPending is 0 or 1. For example, a table at (10, 4) adds 6, and a table at
                // (1, 0) adds 0. If the sum is zero, the stored total is returned instead.
                var livePendingPull = _pullSyncChanges.Values.Sum(p => Math.Max(0L, p.TotalPending <= 1 ? 0L : p.TotalPending - p.LocalChangeCount));
                if (livePendingPull > 0)
                    return livePendingPull;
            }

            return _pendingPullOperations;
        }
        private set
        {
            // The event is raised only when the value actually changes, so repeated null or zero
            // writes during a pull stay quiet.
            if (value != _pendingPullOperations)
            {
                _pendingPullOperations = value;
                RaiseSyncStateChanged();
            }
        }
    }

    public override async Task Insert<T>(T data)
    {
        await base.Insert(data);
        // A new attachment adds to the pending upload count, so that count is refreshed from the
        // database.
        if (data.EntityType == UintaDataType.Attachment)
            await InvalidatePendingPushAttachments();
    }

    /// <summary>
    /// The flags are push, pull, pullTemplates and pushAttachments. A full sync does all but
    /// template-only pulling, Push skips the pull, and PullTemplateAsync pulls only the template
    /// tables and pushes nothing, so no attachments move either.
    /// </summary>
    public Task SynchronizeAsync(CancellationToken? token = null) => SynchronizeAsync(true, true, false, true, token);

    public Task Push(CancellationToken? token = null) => SynchronizeAsync(true, false, false, true, token);

    public Task PullTemplateAsync()
        => SynchronizeAsync(false, true, true);

    public async Task Reinitialize()
    {
        // HandleSyncErrors calls this after deleting a queued operation by hand, so the store is
        // reopened.
        Logger.LogWarning("Re-initializing {ActiveDatabaseName}", ActiveDatabaseName);
        await SoftReopen();
    }

    /// <summary>
    /// Disposes the authorization handler of the data sync client when the client is closed, so a store opened
    /// afterwards gets a fresh handler bound to its own authorization.
    /// </summary>
    protected override void CloseDataSyncClient()
    {
        // The entry is removed even when the handler was already disposed, so the next
        // GetOrCreateAuthHandler call builds a fresh one.
        base.CloseDataSyncClient();

        if (_authClientHandlers.TryGetValue(AuthClient.DataSyncClient, out var handler) && !handler.IsDisposed)
        {
            Logger.LogDebug("Disposing Data sync auth client");
            handler.Dispose();
        }
        _authClientHandlers.Remove(AuthClient.DataSyncClient);
    }

    /// <summary>
    /// Runs push, pull and attachment upload in that order under _syncLock. A network or
    /// authentication failure in the push, or an open breaker, throws out of the sync and skips the
    /// pull. A fatal push error is logged and the pull still runs. All exceptions are rethrown
    /// after they are recorded for the SyncCompleted args.
    /// </summary>
    protected virtual async Task SynchronizeAsync(
        bool push,
        bool pull,
        bool pullTemplates,
        bool pushAttachments = true,
        CancellationToken? token = null)
    {
        // These guards return before the try block, so no SyncCompleted event is raised and
        // SyncInProgress is left untouched.
        if (IsOfflineOnly)
        {
            Logger.LogWarning("Preventing sync because DB INFO file states offline only!");
            return;
        }
        if (IsBulkOperationStarted)
        {
            Logger.LogWarning("Preventing sync because bulk operation is in progress");
            return;
        }
        if (!IsInitialized)
        {
            Logger.LogError("DB sync before calling open");
            return;
        }
        if (SyncingPaused)
        {
            Logger.LogWarning("Preventing sync because syncing is paused");
            return;
        }
        // The timer restarts before WaitToSync runs. A queued pull sync therefore sees LastSync
        // near zero, and WaitToSync drops it when no push is pending: after a 30-second wait,
        // LastSync reads 30 s, which is under a minute.
        if (pull)
            _syncTimer.Restart();
        // If this is not a push only sync we need to wait regardless
        if (SyncInProgress && !await WaitToSync())
            return;
        Exception? syncException = null;
        var recoveredAttachmentCount = 0;
        // The linked source lets both the caller's token and Close cancel this sync. The finally
        // block disposes it.
        var tokenSource = !token.HasValue ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(token.Value);
        // Stays false if WaitAsync throws on cancellation, so the finally block does not release a
        // lock it never took.
        var lockTaken = false;
        try
        {
            // Set before the lock is awaited, so a second caller sees a sync in progress and goes
            // through WaitToSync.
            SyncInProgress = true;
            // Bound the lock acquisition by the caller's token (when provided) so a queued sync can't deadlock behind an
            // in-flight sync that is stuck.
            await _syncLock.WaitAsync(tokenSource.Token).ConfigureAwait(false);
            lockTaken = true;

            // Published only after the lock is held, so Close cancels the sync that actually owns
            // the lock.
            _syncTokenSource = tokenSource;

            // The store may have started closing (or fully closed) while this sync was queued on the lock. Bail out
            // before touching the store.
            if (_closing || !IsInitialized || Store == null)
            {
                Logger.LogWarning("Aborting sync of {ActiveDatabaseName}; store is closing or was closed while waiting for the sync lock", ActiveDatabaseName);
                return;
            }

            if (push)
            {
                try
                {
                    // The breaker runs the token preflight and the table push. The push results
                    // become exceptions: HttpRequestException for a network error,
                    // AuthorizationTokenNotAvailableException for an auth error, and
                    // BreakerNeutralPushAbortException for a fatal server error, which the outer
                    // catch absorbs.
                    await _authCircuitBreaker.ExecuteAsync(async () =>
                        {
                            if (_authorizationTokenProvider != null)
                                await _authorizationTokenProvider.GetLicensedToken(SyncTokenPreflightResilienceOptions).ConfigureAwait(false);

                            var pushResult = await PushAllTables(tokenSource.Token).ConfigureAwait(false);
                            if (pushResult == TablePushResult.CancelledByNetworkError)
                            {
                                Logger.LogWarning("Aborting synchronize due to network failure");
                                // Only BreakerNeutralPushAbortException and BrokenCircuitException
                                // are caught below, so this ends the whole sync and no pull runs.
                                throw new HttpRequestException("Aborting push sync due to network failure");
                            }

                            if (pushResult == TablePushResult.CancelledByAuthenticationError)
                            {
                                Logger.LogWarning("Aborting synchronize due to authentication failure");
                                if (_authorizationTokenProvider != null)
                                    await _authorizationTokenProvider.GetLicensedToken(SyncTokenPreflightResilienceOptions).ConfigureAwait(false);
                                throw new AuthorizationTokenNotAvailableException("Aborting synchronize due to authentication failure");
                            }

                            // A push that aborted on a fatal server error is not an authentication failure, so it must
                            // not count against the auth breaker.
                            if (pushResult == TablePushResult.AbortedByFatalError)
                                throw new BreakerNeutralPushAbortException();
                        })
                        .ConfigureAwait(false);
                }
                catch (BreakerNeutralPushAbortException)
                {
                    // Not an auth failure: continue the sync without affecting the auth breaker.
                    Logger.LogWarning("Push aborted by a fatal error (e.g. permission denied); continuing sync without affecting the auth breaker");
                }

                catch (Polly.CircuitBreaker.BrokenCircuitException)
                {
                    // An open circuit ends the sync with an authorization exception. The finally
                    // block still reports it in SyncCompleted.
                    Logger.LogWarning("Skipping sync: authentication circuit is open after repeated auth failures");
                    throw new AuthorizationTokenNotAvailableException("Skipping synchronize: authentication circuit is open after repeated auth failures");
                }

            }
            else
            {
                Logger.LogWarning("Push was skipped explicitly");
            }

            if (pull)
            {
                // The pull runs after the push, so local changes reach the server before remote
                // changes are applied over them.
                await PullTables(pullTemplates, tokenSource.Token).ConfigureAwait(false);
            }
            else
            {
                Logger.LogDebug("Pull was skipped explicitly");
            }

            // PushAttachments calls back into SynchronizeAsync with pushAttachments false, which
            // keeps that nested push from starting another attachment pass.
            if (push && pushAttachments)
            {
                // Only a pull deletes records, so syncs without a pull skip the recovery scan. The scan is bounded to
                // the per-attempt budget, so a large project recovers its flags over successive sync attempts.
                if (pull)
                    recoveredAttachmentCount = await RecoverAttachmentsMarkedUploaded(tokenSource.Token);

                await PushAttachments(false, tokenSource.Token);
            }
        }
        catch (Exception ex)
        {
            // The exception is kept for SyncCompletedEventArgs and then rethrown to the caller
            // once the finally block has run.
            Logger.LogDebug("Sync exception: {0}", ex.Message);
            syncException = ex;
            throw;
        }
        finally
        {
            // Release the sync lock and reset the sync state even if a push or pull was force-stopped. The pull
            // notification is still raised before SyncInProgress is cleared, so the UI sees the per-table change summary.
            if (ReferenceEquals(_syncTokenSource, tokenSource))
                _syncTokenSource = null;

            // The lock is released before completion handlers run, so a handler that starts
            // another sync can take the lock instead of waiting on this one.
            if (lockTaken)
                _syncLock.Release();

            var pullSyncChanges = new Dictionary<string, int>();
            if (pull)
            {
                try
                {
                    if (!_pullSyncChanges.IsEmpty)
                    {
                        // Only local change counts go into the event. For example, {record: (10,
                        // 4)} becomes {record: 4}. A push-only sync reports an empty map.
                        pullSyncChanges = _pullSyncChanges.ToDictionary(k => k.Key, v => v.Value.LocalChangeCount);
                        _pullSyncChanges.Clear();
                    }
                    else
                    {
                        // A pull that recorded nothing, not even a table with pending changes,
                        // leaves no pending pull count.
                        PendingPullOperations = null;
                        Logger.LogDebug("Last pull resulted in no changes to the local data store");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to determine total number of sync changes");
                }
            }

            // Changed settings may alter the project's vertical datum and SRID, so both are
            // reloaded. Failures are only logged, so SyncCompleted is still raised.
            if (pullSyncChanges.ContainsKey("uinta_setting"))
            {
                try
                {
                    await ReloadProjectVerticalDatumFromSettingsAsync();
                    await ReloadProjectSridFromSettingsAsync();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to reload project settings after sync");
                }
            }

            // The args carry the sync's token and any exception, so handlers can tell a cancelled
            // or failed sync from a completed one.
            var args = new SyncCompletedEventArgs(pullSyncChanges, tokenSource.Token, syncException)
            {
                RecoveredAttachmentCount = recoveredAttachmentCount,
            };
            SyncCompleted?.Invoke(this, args);
            // Handler failures are swallowed here, so the token is always disposed and
            // SyncInProgress is always cleared afterwards.
            await AwaitHandlingTaskAsync(args);
            tokenSource.Dispose();
            SyncInProgress = false;
            RaiseSyncStateChanged();
        }
    }

    /// <summary>
    /// Awaits a SimpleAsyncEventArgs handling task if a handler set one, swallowing cancellation and handler
    /// failures so the post-sync bookkeeping (SyncInProgress = false, RaiseSyncStateChanged) always runs.
    /// </summary>
    private async Task AwaitHandlingTaskAsync(SimpleAsyncEventArgs args)
    {
        if (args.HandlingTask == null)
            return;

        try
        {
            await args.HandlingTask;
        }
        catch (OperationCanceledException) when (args is SyncCompletedEventArgs { Token.IsCancellationRequested: true })
        {
            Logger.LogInformation("Sync event handling was cancelled");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "A sync event handler failed; the sync state will still be reset");
        }
    }

    protected override async Task OnOfflineStoreInitialized(LocalStorageInfo localStorageInfo)
    {
        await base.OnOfflineStoreInitialized(localStorageInfo);
        // For cloud projects this relies on the provider stored by the Open or Create overload. It
        // wires the clients and tables, then counts attachments still waiting for upload.
        if (!localStorageInfo.IsLocal)
        {
            SetupSyncStorageAfterOpen(localStorageInfo, _authorizationTokenProvider!);
            await InvalidatePendingPushAttachments();
        }
    }

    /// <summary>
    /// The chain for cloud projects is the base handlers, then the auth handler, then
    /// SkipOfflineSettingsPushHandler. Opening a cloud project without a token provider fails here.
    /// </summary>
    protected override IEnumerable<HttpMessageHandler> GetHttpMessageHandlers(LocalStorageInfo info)
    {
        var handlers = new List<HttpMessageHandler>(base.GetHttpMessageHandlers(info));
        var projectId = info.ProjectId;
        if (!info.IsLocal)
        {
            if (_authorizationTokenProvider == null)
                throw new InvalidOperationException("Synchronizable database was not properly initialized. ProjectId " + projectId);

            handlers.Add(GetOrCreateAuthHandler(info, _authorizationTokenProvider, AuthClient.DataSyncClient));
            handlers.Add(new SkipOfflineSettingsPushHandler());
        }

        return handlers;
    }

    public override Task Open(LocalStorageInfo info, IProjectUser currentUser)
    {
        // Only local projects can open through this overload. Cloud projects must use the overload
        // that takes a token provider, which calls base.Open directly.
        if (!info.IsLocal)
            throw new InvalidOperationException("Trying to open an online project without an authorization token provider.");

        return base.Open(info, currentUser);
    }

    /// <summary>
    /// Cancels a running sync but does not wait for it; CloseAsync and DisposeAsync do the waiting.
    /// It then drops the cloud clients and counters, and raises SyncStateChanged only if pull state
    /// had to be cleared.
    /// </summary>
    public override void Close()
    {
        if (SyncInProgress && _syncTokenSource != null)
            _syncTokenSource.Cancel();

        foreach (var handler in _authClientHandlers.Values.ToList())
            handler.Dispose();
        _authClientHandlers.Clear();

        _blobStorageClient = null;
        _pendingPullTrackingClient = null;
        GeodatabaseConversionClient = null;
        _syncTimer.Reset();
        _pushItemRetryTracker.Clear();
        _pulledRecordIds.Clear();

        if (_pendingPullOperations.HasValue || _pullSyncChanges.Any())
        {
            _pendingPullOperations = null;
            _pullSyncChanges.Clear();
            RaiseSyncStateChanged();
        }

        base.Close();
    }

    public Task CloseAsync() => CloseCoordinatedAsync(false);

    public override async ValueTask DisposeAsync()
    {
        await CloseCoordinatedAsync(true).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels any in-flight sync, waits for it to release the sync lock and finish, then closes or disposes the storage.
    /// </summary>
    private async Task CloseCoordinatedAsync(bool disposing)
    {
        // Set first, so a sync still queued on the lock aborts as soon as it gets the lock.
        _closing = true;
        Logger.LogDebug("Cancelling any in-flight sync before closing {ActiveDatabaseName}", ActiveDatabaseName);
        try
        {
            // The finishing sync may already have disposed its token source, so
            // ObjectDisposedException is ignored.
            _syncTokenSource?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        var lockTaken = false;
        try
        {
            try
            {
                // Waits up to 30 s for the running sync to release the lock; after that the close
                // goes ahead without the lock.
                lockTaken = await _syncLock.WaitAsync(CloseSyncLockTimeout).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
            }

            if (!lockTaken)
                Logger.LogWarning("In-flight sync for {ActiveDatabaseName} did not release the sync lock within the timeout; closing anyway", ActiveDatabaseName);

            // A sync releases the lock before its completion handlers run, so SyncInProgress can
            // still be true here. The loop cancels again on every poll and gives up after 5 s.
            var drainTimer = Stopwatch.StartNew();
            while (SyncInProgress && drainTimer.Elapsed < SyncInProgressDrainTimeout)
            {
                try
                {
                    _syncTokenSource?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }

                await Task.Delay(SyncInProgressPollInterval).ConfigureAwait(false);
            }

            await DrainStoreAsync().ConfigureAwait(false);

            // Dispose(bool) disposes _syncLock, so the release in the finally block can hit a
            // disposed semaphore. Both that and SemaphoreFullException are ignored.
            if (disposing)
                Dispose();
            else
                Close();
        }
        finally
        {
            if (lockTaken)
            {
                try
                {
                    _syncLock.Release();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (SemaphoreFullException)
                {
                }
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The lock is disposed only on explicit disposal, after the base class has closed the
        // store.
        if (disposing)
            _syncLock.Dispose();
    }

    /// <summary>
    /// Pushes one table at a time in a fixed order: users, record types, traits, record type
    /// traits, template data, settings, records, links. The first result other than Complete stops
    /// the chain and is returned, leaving later tables for the next sync. The retry tracker is
    /// emptied only when every table completes.
    /// </summary>
    private async Task<TablePushResult> PushAllTables(CancellationToken cancellationToken, bool shouldRetry = true)
    {
        if (PendingPushOperations <= 0)
        {
            Logger.LogDebug("No pending push operations");
            return TablePushResult.Complete;
        }

        Logger.LogInformation($"Pushing {PendingPushOperations} pending operations.");

        // Up to four operations run in parallel for every table except records, which go through
        // the overload with no push options.
        var parallelOptions = new PushOptions() { ParallelOperations = 4 };

        var result = await PushTable(UserTable, shouldRetry, parallelOptions, cancellationToken);
        if (result != TablePushResult.Complete)
            return result;

        result = await PushTable(RecordTypeTable, shouldRetry, parallelOptions, cancellationToken);
        if (result != TablePushResult.Complete)
            return result;

        result = await PushTable(TraitTable, shouldRetry, parallelOptions, cancellationToken);
        if (result != TablePushResult.Complete)
            return result;

        result = await PushTable(RecordTypeTraitTable, shouldRetry, parallelOptions, cancellationToken);
        if (result != TablePushResult.Complete)
            return result;

        result = await PushTable(TemplateDataTable, shouldRetry, parallelOptions, cancellationToken);
        if (result != TablePushResult.Complete)
            return result;

        result = await PushTable(SettingTable, shouldRetry, parallelOptions, cancellationToken);
        if (result != TablePushResult.Complete)
            return result;

        result = await PushTable(RecordTable, shouldRetry, cancellationToken);
        if (result != TablePushResult.Complete)
            return result;

        result = await PushTable(LinkTable, shouldRetry, parallelOptions, cancellationToken);
        if (result != TablePushResult.Complete)
            return result;

        _pushItemRetryTracker.Clear();
        return TablePushResult.Complete;
    }

    private Task<TablePushResult> PushTable(IOfflineTable table, bool shouldRetry, CancellationToken token)
    {
        return PushTable(table, shouldRetry, null, token);
    }

    /// <summary>
    /// Loops until the push succeeds or the error handling settles it. Handled errors, or a failure
    /// allowing continuation, count as Complete. A fatal failure, or a handled set with no
    /// failures, turns retries off. With retries off, the loop stops only when no failure asks to
    /// retry, and then returns AbortedByFatalError or Aborted.
    /// </summary>
    private async Task<TablePushResult> PushTable(IOfflineTable table, bool shouldRetry, PushOptions? pushOptions, CancellationToken token)
    {
        if (table == null || DataSyncClient == null)
        {
            Logger.LogWarning("Storage has closed, cannot push table");
            return TablePushResult.Aborted;
        }

        Logger.LogDebug("Pushing " + table.TableName);

        SyncFailedEventArgs errorResults;
        while (true)
        {
            PushStatus? pushStatus = null;
            IReadOnlyCollection<TableOperationError>? tableOperationErrors = null;
            try
            {
                if (token.IsCancellationRequested)
                {
                    Logger.LogWarning("Aborting " + table.TableName + " push due to cancellation");
                    return TablePushResult.Aborted;
                }

                // The pending count covers the whole queue, not just this table, so an empty queue
                // returns Aborted and ends the table chain.
                if (PendingPushOperations > 0)
                {
                    await DataSyncClient.PushTablesAsync(new[] { table.TableName }, pushOptions, token);
                }
                else
                {
                    Logger.LogDebug("No data to push");
                    return TablePushResult.Aborted;
                }
            }
            catch (PushFailedException ex)
            {
                Logger.LogWarning($"Push {table.TableName} failed with status {ex.PushResult.Status}: {ex.Message}");
                // Network, exception and authentication cancellations return at once. Any other
                // status passes its errors on to HandleSyncErrors, and a failure with no errors
                // counts as Complete.
                if (ex.PushResult.Status == PushStatus.CancelledByNetworkError)
                    return TablePushResult.CancelledByNetworkError;
                if (ex.PushResult.Status == PushStatus.CancelledByException)
                    return TablePushResult.Aborted;
                if (ex.PushResult.Status == PushStatus.CancelledByAuthenticationError)
                    return TablePushResult.CancelledByAuthenticationError;
                pushStatus = ex.PushResult.Status;
                tableOperationErrors = ex.PushResult.Errors;
            }

            if (tableOperationErrors != null)
            {
                errorResults = await HandleSyncErrors(pushStatus, tableOperationErrors);
                // Complete is returned even though items failed, so the next table in
                // PushAllTables still pushes.
                if (errorResults.Failures.Any(f => f.ContinuePush) || errorResults.Handled)
                {
                    Logger.LogWarning($"Marking {table.TableName} push as complete even though there were {errorResults.Failures.Count} failures");
                    return TablePushResult.Complete;
                }

                if (errorResults.Failures.Any(f => f.Result.ExperiencedFatalError) || errorResults.Failures.Count == 0)
                    shouldRetry = false;

                if (!shouldRetry)
                {
                    if (!errorResults.Failures.Any(f => f.Result.ShouldRetry))
                        break;
                }

                Logger.LogDebug("Retrying push " + table.TableName);
                // After one retry this is false. From then on the loop keeps going only while some
                // failure still asks to retry.
                shouldRetry = false;
            }
            else
                return TablePushResult.Complete;
        }

        if (errorResults.Failures.Any(f => f.Result.ExperiencedFatalError))
            return TablePushResult.AbortedByFatalError;

        return TablePushResult.Aborted;
    }

    /// <summary>
    /// Runs each error through CloudSyncErrorHandler, requeuing items when asked. Failures that are
    /// retried quietly go to one list and failures the user must see go to another. SyncFailed is
    /// raised only for user-facing failures under an Aborted push status. When no failures remain,
    /// the args are marked Handled, which PushTable treats as Complete.
    /// </summary>
    private async Task<SyncFailedEventArgs> HandleSyncErrors(PushStatus? pushStatus, IReadOnlyCollection<TableOperationError> tableOperationErrors)
    {
        var notifyUserFailures = new List<SyncError>();
        var silentFailures = new List<SyncError>();

        foreach (var error in tableOperationErrors)
        {
            Logger.LogWarning($"{error.Status} {error.OperationKind} {error.TableName} push failed. Result: {error.Result} Item: {error.Item}");
            var result = await CloudSyncErrorHandler.HandleError(error, pushStatus, this, Logger);
            if (result.ShouldReQueueItem)
            {
                Logger.LogDebug("Requeuing " + error.TableName);
                try
                {
                    var id = error.Item?["id"]?.ToString();
                    // Only requeued items that neither need the user nor allow continuation are
                    // kept as silent failures. A FailedToPushItemException moves the item to the
                    // user-facing list instead.
                    if (id != null && await ReQueueFailedItem(error, id) && !result.ShouldNotifyUser && !result.AllowPushContinuation)
                        silentFailures.Add(new SyncError(id, error, result, this));
                }
                catch (FailedToPushItemException ex)
                {
                    notifyUserFailures.Add(new SyncError(ex.Item.Id, error, result, this));
                }
            }
            if (result.ExperiencedFatalError)
            {
                Logger.LogWarning(result.FatalErrorMessage ?? "Fatal error pushing " + error.TableName);
                Logger.LogCritical($"Fatal push error {error.TableName} {error.Status}");
            }

            if (result.ShouldNotifyUser)
            {
                Logger.LogWarning($"Failed to push {error.OperationKind} {error.TableName}: {result.FatalErrorMessage}\n{error.RawResult}");

                if (error.Item?.ContainsKey("id") ?? false)
                {
                    var id = error.Item.Value<string>("id");
                    notifyUserFailures.Add(new SyncError(id, error, result, this));
                }
                else
                {
                    Logger.LogError("Push error did not contain item being pushed");
                    // Without an item id, the operation's non-public Id is read by reflection. The
                    // operation is deleted from the queue table with single quotes doubled, and
                    // the store is reopened.
                    var idProperty = GetDataSyncTableOperationErrorIdProperty();
                    var opId = idProperty?.GetValue(error) as string;
                    if (opId != null)
                    {
                        Logger.LogWarning("Discarding operation that is missing associated item");
                        ExecuteNonQuery($"delete from __operations where id = '{opId.Replace("'", "''")}'", null);
                        await Reinitialize();
                    }
                }
            }
            else if (result.ShouldRetry)
            {
                var id = error.Item?.Value<string>("id");
                silentFailures.Add(new SyncError(id, error, result, this));
            }
        }

        // User-facing failures are appended after the silent ones, so the args and PushTable's
        // failure count cover both lists.
        silentFailures.AddRange(notifyUserFailures);
        var args = new SyncFailedEventArgs(silentFailures);
        if (notifyUserFailures.Count > 0 && pushStatus == PushStatus.Aborted)
        {
            Logger.LogError("Failed to handle push sync errors");
            SyncFailed?.Invoke(this, args);

            if (args.HandlingTask != null)
                await args.HandlingTask;

            if (!args.Handled)
                Logger.LogWarning("Sync failures were not handled");
            // Give subscriber(s) the chance to fix the issue and retry
            return args;
        }

        if (silentFailures.Count == 0)
        {
            Logger.LogWarning("All push sync errors were handled silently");
            args.Handled = true;
        }

        return args;
    }

    private void IncrementPullCount(string tableName)
    {
        if (!_pullSyncChanges.ContainsKey(tableName))
        {
            // The first event for a table creates (0, 1); later events keep the total and add one.
            // For example, a seed of (10, 0) followed by three events gives (10, 3).
            _pullSyncChanges.TryAdd(tableName, new PullSyncInfo(0, 1));
        }
        else
        {
            var pullSyncInfo = _pullSyncChanges[tableName];
            _pullSyncChanges[tableName] = new PullSyncInfo(pullSyncInfo.TotalPending, pullSyncInfo.LocalChangeCount + 1);
        }
    }

    /// <summary>
    /// Returns true when the table has pending items, and also when the count could not be read, so
    /// a counting failure still lets the table be pulled. Only a socket-caused HttpRequestException
    /// is rethrown. PendingPullOperations takes this table's count, not a sum over all tables.
    /// </summary>
    private async Task<bool> ShouldPullTable(IOfflineTable table, CancellationToken cancellationToken)
    {
        try
        {
            if (Store == null)
                return false;

            var (totalPending, _) = await GetPendingPullCount(table, cancellationToken);
            if (totalPending > 0)
            {
                // TryAdd keeps any entry that progress events already created for this table.
                _pullSyncChanges.TryAdd(table.TableName, new PullSyncInfo(totalPending, 0));
                PendingPullOperations = totalPending;
            }

            if (totalPending <= 0)
            {
                // A table with nothing to pull sets the overall pending count to zero.
                PendingPullOperations = 0;
                Logger.LogDebug("No " + table.TableName + " items to pull");
                return false;
            }

            Logger.LogInformation($"{table.TableName} has {totalPending} items to pull down");
        }
        catch (HttpRequestException ex)
        {
            if (ex.InnerException is SocketException inner)
            {
                Logger.LogWarning($"Internet connection not found to pull {table.TableName}.\n{ex.Message}\n{inner.SocketErrorCode}", ex);
                throw;
            }
            Logger.LogWarning("Failed to determine if " + table.TableName + " should be pulled", ex);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Failed to determine if " + table.TableName + " should be pulled", ex);
        }

        return true;
    }

    /// <summary>
    /// Pulls one table when the service reports changes for it. Returns false when the table was
    /// not pulled: the storage is closed or nothing is pending.
    /// </summary>
    private async Task<bool> PullTableAsync(IOfflineTable? table, CancellationToken cancellationToken)
    {
        // The pull is skipped when the storage closed or when ShouldPullTable finds nothing
        // pending. Exceptions from the table pull itself propagate.
        if (table == null || DataSyncClient == null)
        {
            Logger.LogWarning("Storage has closed, cannot pull table");
            return false;
        }

        if (!await ShouldPullTable(table, cancellationToken))
            return false;

        Logger.LogDebug("Pulling " + table.TableName);
        await table.PullItemsAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Pulls only the user table, outside _syncLock and without setting SyncInProgress, and reports
    /// its counts as a completed sync. It also clears any pull state another sync had gathered.
    /// </summary>
    public async Task SyncUserTable(CancellationToken token)
    {
        await PullTableAsync(UserTable, token);

        // Now report it as done even though we didn't finish all the tables
        var syncCompleteArgs = new SyncCompletedEventArgs(_pullSyncChanges
                                             .ToDictionary(k => k.Key, v => v.Value.LocalChangeCount), token);
        _pullSyncChanges.Clear();
        SyncCompleted?.Invoke(this, syncCompleteArgs);
        await AwaitHandlingTaskAsync(syncCompleteArgs);
    }

    /// <summary>
    /// Clears the pull state, then pulls each chosen table. A table that hits a SQLite error is
    /// retried once after the others, and that retry is not caught. Cancellation returns before the
    /// retries and before link cleanup. Finally, links orphaned by deleted records are removed and
    /// the pending count is reset.
    /// </summary>
    private async Task PullTables(bool onlyPullTemplateData, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            Logger.LogWarning("Pull aborted due to cancellation");
            return;
        }
        Logger.LogDebug("Pulling data from cloud");

        if (_pullSyncChanges.Count > 0)
            Logger.LogWarning("Last pull sync events were not cleared");

        _pullSyncChanges.Clear();
        _pulledRecordIds.Clear();
        PendingPullOperations = null;

        // Template-only pulls keep the tables named in templateTableNames; otherwise every mapped
        // table is pulled.
        var tables = onlyPullTemplateData ? _offlineTables.Values.Where(x => templateTableNames.Contains(x.TableName)) : _offlineTables.Values;
        var retryTables = new List<IOfflineTable>();
        foreach (var table in tables)
        {
            try
            {
                var success = await PullTableAsync(table, cancellationToken).ConfigureAwait(false);

                if (success)
                    Logger.LogDebug("completed pull " + table.TableName);
                else
                    Logger.LogDebug("{0} was not pulled", table.TableName);
            }
            catch (SQLiteException ex)
            {
                Logger.LogWarning("Allowing continuation of pull after SQL error: " + ex.SqliteMessage);
                retryTables.Add(table);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                Logger.LogWarning("Aborting pull tables synchronization due to cancellation request");
                return;
            }
        }
        // The storage was closed without a cancellation, so retrying the tables would do nothing.
        if (DataSyncClient == null && !IsInitialized && ActiveDatabasePath == null)
        {
            Logger.LogWarning("Storage was explicitly closed. Pull will be aborted");
            return;
        }
        foreach (var table in retryTables)
        {
            Logger.LogWarning($"Retrying table pull {table.TableName}");
            await PullTableAsync(table, cancellationToken);
        }

        // Remove links that point at records the pull deleted, so a push doesn't trip the FK constraint on them.
        await CleanupLinksForDeletedPulledRecords(cancellationToken);

        if (ProjectTemplateInfo == null)
        {
            Logger.LogWarning("Initializing project template info after pull");
            await InitializeProjectTemplateInfo();
        }

        // The table count includes tables seeded by ShouldPullTable even when no progress event
        // changed them locally.
        Logger.LogInformation($"Completed database sync in {_syncTimer.Elapsed.TotalSeconds:N3} seconds with {_pullSyncChanges.Count} tables changed");
        _syncTimer.Restart();
        PendingPullOperations = null;
    }

    /// <summary>
    /// Removes links related to the records the last pull deleted, so a push does not trip the remote FK
    /// constraint on them.
    /// </summary>
    private async Task CleanupLinksForDeletedPulledRecords(CancellationToken cancellationToken)
    {
        // Takes a snapshot of the pulled record ids and clears them. Any id that no longer exists
        // locally is treated as deleted by the pull, and its links are removed. The scan stops
        // without cleanup if the sync is cancelled or the store closes or changes.
        if (_pulledRecordIds.IsEmpty)
            return;

        var pulled = _pulledRecordIds.Keys.ToList();
        _pulledRecordIds.Clear();

        // A pulled id missing from the record table means the pull deleted it and any related link is orphaned.
        // Capture the store so the scan stops cleanly if the store is closed or replaced, or the sync is cancelled.
        var capturedStore = Store;
        var deletedRecordIds = new List<string>();
        foreach (var recordId in pulled)
        {
            if (cancellationToken.IsCancellationRequested || !IsInitialized || Store == null || Store != capturedStore)
            {
                Logger.LogWarning("Aborting orphaned-link cleanup scan; offline store was closed/replaced or the sync was cancelled");
                return;
            }
            if (!await Exists(UintaDataType.Record, recordId))
                deletedRecordIds.Add(recordId);
        }

        await CleanupOrphanedOutgoingLinks(deletedRecordIds);
    }

    /// <summary>
    /// Removes the links of records that no longer exist, so their pushes don't fail on the missing record.
    /// </summary>
    /// <param name="deletedRecordIds">Record ids of parents already known to be gone.</param>
    internal async Task CleanupOrphanedOutgoingLinks(IEnumerable<string> deletedRecordIds)
    {
        // Capture the store so the cleanup stops cleanly the moment the store is closed or replaced.
        var capturedStore = Store;
        // Stops at the first sign that the store closed or changed. Per-record SQLite or
        // offline-store errors, and any error raised once the store is gone, are only logged;
        // other exceptions propagate.
        foreach (var recordId in deletedRecordIds)
        {
            if (!IsInitialized || Store == null || Store != capturedStore)
            {
                Logger.LogWarning("Aborting orphaned-link cleanup; offline store was closed or replaced mid-cleanup");
                break;
            }
            try
            {
                await DeleteInternalLinks(recordId);
            }
            catch (Exception ex) when (ex is SQLiteException || ex is OfflineStoreException || ex.InnerException is SQLiteException || !IsInitialized || Store == null || Store != capturedStore)
            {
                Logger.LogWarning(ex, $"Failed to clean up orphaned outgoing links for deleted record {recordId}; relying on push-time recovery");
            }
        }
    }

    /// <summary>
    /// Attached in SetupSyncStorageAfterOpen. Every successful completed operation that carries an
    /// item id bumps its table's pull count, records a pulled record id, resets the caches that
    /// depend on its type, and refreshes or evicts the cached object.
    /// </summary>
    internal async void DataSyncClient_SynchronizationProgress(object? sender, SynchronizationEventArgs e)
    {
        Logger.LogTrace($"SyncProgress => item: {e.ItemsProcessed} of {e.QueueLength} {e.TableName} id:{e.ItemId}\tResult: {(e.IsSuccessful == false ? "FAIL" : "ok")}\t{e.EventType}");

        if (e.EventType == SynchronizationEventType.OperationCompleted && e.IsSuccessful == true && !string.IsNullOrWhiteSpace(e.ItemId))
        {
            IncrementPullCount(e.TableName);
            var type = UintaDataTypeExtensions.FromTableName(e.TableName);

            // Only record ids are tracked, because link cleanup checks only deleted records.
            if (type == UintaDataType.Record)
                _pulledRecordIds.TryAdd(e.ItemId, 0);

            // Reset caches that depend on the changed item
            switch (type)
            {
                case UintaDataType.RecordType:
                    Cache.ResetFormTreeCache();
                    Cache.ResetRelatedFormsCache();
                    break;

                case UintaDataType.ProjectUser:
                    // User changes return before the object-cache step, and only a change to the
                    // current user triggers UserWasUpdated.
                    if (CurrentUser?.Id == e.ItemId)
                        await UserWasUpdated();
                    return;
                case UintaDataType.RecordTypeTrait:
                    Cache.ResetRecordTypeTraitsCache();
                    break;
            }

            // Objects that were never cached are left alone. A cached object whose stored item can
            // no longer be found is evicted rather than kept stale.
            var cachedObject = Cache.TryGetCacheObject<UintaObject>(type, e.ItemId);
            //update if it has been cached
            if (cachedObject != null)
            {
                var item = await GetItemAsync(e.TableName, e.ItemId);

                if (item != null)
                {
                    cachedObject.Update(item, this);
                }
                else
                {
                    Logger.LogWarning($"Failed to find item ID {e.ItemId} in {e.TableName} {e.EventType}");
                    Cache.TryRemove((cachedObject.EntityType, cachedObject.Id), null, true);
                }
            }
        }
        else if (e.IsSuccessful == false)
        {
            if (e.TableName != null || e.ItemId != null)
                Logger.LogWarning($"[SYNC FAIL] {e.ItemsProcessed} Table: {e.TableName} ID: {e.ItemId} Type: {e.EventType}");
        }
    }

    /// <summary>
    /// Builds the pending-pull, blob and geodatabase clients, each with its own auth handler, and
    /// hooks sync progress. It then refills the table map in push order and raises
    /// SyncStateChanged.
    /// </summary>
    private void SetupSyncStorageAfterOpen(LocalStorageInfo info, IAuthorizationTokenProvider authorizationTokenProvider)
    {
        CreatePendingPullTrackingClient(ServiceUri, GetOrCreateAuthHandler(info, authorizationTokenProvider, AuthClient.RestApi));

        if (DataSyncClient != null)
            DataSyncClient.SynchronizationProgress += DataSyncClient_SynchronizationProgress;

        _blobStorageClient = new BlobStorageClient(ServiceUri, GetOrCreateAuthHandler(info, authorizationTokenProvider, AuthClient.BlobStorage), Logger);

        GeodatabaseConversionClient = new GeodatabaseConversionClient(ServiceUri, GetOrCreateAuthHandler(info, authorizationTokenProvider, AuthClient.GeodatabaseConversion), Logger);

        _pushItemRetryTracker = [];
        _offlineTables.Clear();
        _offlineTables.Add(typeof(ProjectUser), UserTable);
        _offlineTables.Add(typeof(RecordType), RecordTypeTable);
        _offlineTables.Add(typeof(Trait), TraitTable);
        _offlineTables.Add(typeof(RecordTypeTrait), RecordTypeTraitTable);
        _offlineTables.Add(typeof(TemplateData), TemplateDataTable);
        _offlineTables.Add(typeof(Setting), SettingTable);
        _offlineTables.Add(typeof(Record), RecordTable);
        _offlineTables.Add(typeof(Link), LinkTable);
        RaiseSyncStateChanged();
    }

    private void CreatePendingPullTrackingClient(Uri serviceUri, HttpMessageHandler authHandler)
    {
        // The tracking client is reused only when both the URI and the handler instance match;
        // otherwise it is disposed and rebuilt.
        if (_pendingPullTrackingClient?.ServiceUri == serviceUri && ReferenceEquals(_pendingPullTrackingClient?.AuthorizationHandler, authHandler))
            return;

        _pendingPullTrackingClient?.Dispose();
        _pendingPullTrackingClient = new PendingPullTrackingService(serviceUri, authHandler, Logger);
    }

    private ProjectAuthorizationDelegatingHandler GetOrCreateAuthHandler(LocalStorageInfo info, IAuthorizationTokenProvider authorizationTokenProvider, AuthClient client)
    {
        // A handler is reused only while it is undisposed and bound to the same token provider.
        // Otherwise the old one is unhooked and disposed, and a new one is built for this project
        // and its master template project.
        if (_authClientHandlers.TryGetValue(client, out var handler) && !handler.IsDisposed && ReferenceEquals(handler.TokenProvider, authorizationTokenProvider))
            return handler;

        if (handler != null)
        {
            Logger.LogInformation($"Replacing http request handler for {client} client");
            handler.PreviewRemoteSyncRequest -= OnPreviewRemoteHttpRequest;
            handler.Dispose();
        }

        var newHandler = new ProjectAuthorizationDelegatingHandler(info.ProjectId, authorizationTokenProvider, null, info.MasterTemplateProjectId);
        _authClientHandlers[client] = newHandler;
        newHandler.PreviewRemoteSyncRequest += OnPreviewRemoteHttpRequest;
        return newHandler;
    }

    /// <summary>
    /// Sends every table's latest sync time in a single request. The result is written straight
    /// into the pending-pull field, which raises SyncStateChanged on change. It returns zero when
    /// the store is closed, the call was cancelled or no tracking client exists.
    /// </summary>
    public async Task<long> GetPendingPullCount(CancellationToken cancellationToken)
    {
        // Bail out cheaply when the offline store has been closed or the request was cancelled.
        if (cancellationToken.IsCancellationRequested || !IsInitialized || Store == null)
        {
            Logger.LogDebug("Skipping pending-pull count for {ActiveDatabaseName}; offline store is closed or the request was cancelled", ActiveDatabaseName);
            return 0;
        }

        var pendingTableInfo = new List<PendingTableInformation>();

        foreach (var table in _offlineTables.Values)
        {
            var time = await GetTablesLatestSyncTime(table, cancellationToken);
            pendingTableInfo.Add(new PendingTableInformation(table.TableName, time));
        }

        if (_pendingPullTrackingClient == null)
        {
            Logger.LogWarning("Pending pull client was null when trying to get pending pull");
            return 0;
        }

        var totalPending = await _pendingPullTrackingClient
                               .GetPendingPull(false, pendingTableInfo.ToArray());

        if (totalPending != _pendingPullOperations)
        {
            _pendingPullOperations = totalPending;
            Logger.LogDebug("{ActiveDatabaseName} has {TotalPending} pending pull operations", ActiveDatabaseName, totalPending);
            RaiseSyncStateChanged();
        }

        return totalPending;
    }

    /// <summary>
    /// Asks about one table only. It returns zero pending along with the computed time when no
    /// tracking client exists.
    /// </summary>
    private async Task<(long TotalPending, DateTimeOffset Time)> GetPendingPullCount(IOfflineTable table, CancellationToken cancellationToken)
    {
        var time = await GetTablesLatestSyncTime(table, cancellationToken);

        if (_pendingPullTrackingClient == null)
        {
            Logger.LogWarning("Cannot fetch pending pull count for " + table.TableName);
            return (0, time);
        }

        var totalPending = await _pendingPullTrackingClient
                               .GetPendingPull(true, new PendingTableInformation(table.TableName, time));

        return (totalPending, time);
    }

    /// <summary>
    /// Reads the table's incremental delta token from the config table under the key
    /// "dt.&lt;table&gt;.inc_&lt;table&gt;". The stored milliseconds since the Unix epoch, plus 1
    /// ms, give the time sent to the server. For example, 1000 becomes 00:00:01.001 UTC. MinValue
    /// is returned when there is no token or the store is closed.
    /// </summary>
    private async Task<DateTimeOffset> GetTablesLatestSyncTime(IOfflineTable table, CancellationToken cancellationToken)
    {
        // Capture the store so a close that happens while this query is in flight doesn't reach another store.
        var store = Store;
        if (cancellationToken.IsCancellationRequested || !IsInitialized || store == null)
        {
            Logger.LogDebug("Skipping latest-sync-time lookup for {TableName}; offline store is closed or the request was cancelled", table.TableName);
            return DateTimeOffset.MinValue;
        }

        var tableConfigValueName = "dt." + table.TableName + ".inc_" + table.TableName;

        JObject? queryResult;
        try
        {
            var queryResults = await store.ExecuteQueryAsync(new JObject(), "select value from __config where __config.id = @p1", new Dictionary<string, object>(1)
                {
                    { "@p1", tableConfigValueName }
                }, cancellationToken);
            queryResult = queryResults.FirstOrDefault();
        }
        catch (Exception ex) when (!IsInitialized || Store == null || !ReferenceEquals(store, Store))
        {
            // Close raced our query — treat as "no pending data" so the next sync attempt re-reads from a live store.
            Logger.LogDebug(ex, "Offline store was closed while reading latest sync time for {TableName}; treating as no pending data", table.TableName);
            return DateTimeOffset.MinValue;
        }

        DateTimeOffset latest;
        if (queryResult != null && queryResult.HasValues && queryResult.ContainsKey("value"))
        {
            var value = queryResult.Value<long>("value");
            latest = DateTimeOffset.FromUnixTimeMilliseconds(value) + TimeSpan.FromMilliseconds(1);
        }
        else
        {
            Logger.LogDebug("No incremental sync delta token found for " + table.TableName);
            latest = DateTimeOffset.MinValue;
        }

        return latest;
    }

    /// <summary>
    /// Does nothing for a type without a mapped table. It runs outside the sync lock and cannot be
    /// cancelled.
    /// </summary>
    public async Task PullTable<T>() where T : UintaData
    {
        if (_offlineTables.TryGetValue(typeof(T), out var value))
            await PullTableAsync(value, CancellationToken.None);
    }

    public event EventHandler<PreviewHttpRequestEventArgs>? PreviewHttpRequest;

    private void OnPreviewRemoteHttpRequest(object? sender, PreviewHttpRequestEventArgs e)
    {
        // Forwards the handler's preview events with the handler as the sender.
        PreviewHttpRequest?.Invoke(sender, e);
    }

    public override async Task DeleteAttachment(string id)
    {
        // The cloud copy is deleted first. If that throws, the local attachment is kept.
        if (!IsOfflineOnly)
            await DeleteAttachmentFromCloud(id);
        await base.DeleteAttachment(id);
    }

    public Task<Stream> DownloadAttachment(string attachmentId, CancellationToken? token = null, IProgress<long>? progressHandler = null)
    {
        // The blob wrappers throw InvalidOperationException whenever no blob client exists, as for
        // local projects or after Close.
        var task = _blobStorageClient?.DownloadAttachment(attachmentId, token, progressHandler);
        return task ?? throw new InvalidOperationException("Storage must be opened before accessing blob storage");
    }

    /// <summary>
    /// Checks if an attachment exists in blob storage
    /// </summary>
    public Task<bool> AttachmentExists(string attachmentId, CancellationToken token = default)
    {
        var task = _blobStorageClient?.AttachmentExists(attachmentId, token);
        return task ?? throw new InvalidOperationException("Storage must be opened before accessing blob storage");
    }

    /// <summary>
    /// Downloads a reference layer blob from the project's blob storage.
    /// </summary>
    public Task<Response> DownloadReferenceLayer(string filePath, string fileName, string blobKey, CancellationToken? token = null, IProgress<long>? progressHandler = null)
    {
        var task = _blobStorageClient?.DownloadReferenceLayer(filePath, fileName, blobKey, token, progressHandler);
        return task ?? throw new InvalidOperationException("Storage must be opened before accessing blob storage");
    }

    private Task DeleteAttachmentFromCloud(string id)
    {
        var task = _blobStorageClient?.DeleteAttachment(id);
        return task ?? throw new InvalidOperationException("Storage must be opened before accessing blob storage");
    }

    public Task<bool> DeleteReferenceLayer(string blobKey, string fileName)
    {
        var task = _blobStorageClient?.DeleteReferenceLayer(blobKey, fileName);
        return task ?? throw new InvalidOperationException("Storage must be opened before accessing blob storage");
    }

    public Task<bool> Upload(string attachmentId, string formTraitId, string recordId, Stream stream)
    {
        var task = _blobStorageClient?.Upload(attachmentId, formTraitId, recordId, stream);
        return task ?? throw new InvalidOperationException("Storage must be opened before accessing blob storage");
    }

    /// <summary>
    /// Incrementally uploads a large file to blob storage.
    /// </summary>
    /// <param name="filePath">Full path to the file on disk.</param>
    /// <param name="name">File name stored as blob metadata.</param>
    /// <param name="blobKey">The blob storage key (GUID string).</param>
    /// <param name="fileSizeInBytes">File size in bytes.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="uploadProgressHandler">Optional progress reporter (bytes uploaded).</param>
    public Task<Azure.Storage.Blobs.Models.BlobContentInfo> IncrementiallyUploadFromFile(
        string filePath, string name, string hash, string blobKey,
        long fileSizeInBytes, CancellationToken cancellationToken,
        IProgress<long>? uploadProgressHandler = null)
    {
        var task = _blobStorageClient?.IncrementiallyUploadFromFile(filePath, name, hash, blobKey, fileSizeInBytes, cancellationToken, uploadProgressHandler);
        return task ?? throw new InvalidOperationException("Storage must be opened before accessing blob storage");
    }

    public async Task PushAttachments(bool deleteLocalCopyOnSuccessfulUpload = false)
    {
        await PushAttachments(deleteLocalCopyOnSuccessfulUpload, CancellationToken.None);
    }

    /// <summary>
    /// Pushes attachments to blob storage with cancellation support
    /// </summary>
    /// <param name="deleteLocalCopyOnSuccessfulUpload">If true, deletes the local copy of the attachment after successful upload</param>
    /// <param name="token">Cancellation token to observe</param>
    public async Task PushAttachments(bool deleteLocalCopyOnSuccessfulUpload, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            Logger.LogWarning("Aborting attachment push due to cancellation");
            return;
        }

        if (_blobStorageClient == null)
            throw new InvalidOperationException("Storage must be opened before attachments can be pushed");

        // Refresh the count of attachments that still need to be pushed.
        await InvalidatePendingPushAttachments();
        if (PendingAttachmentPushOperations <= 0)
        {
            Logger.LogDebug("No attachments to upload");
            return;
        }

        if (token.IsCancellationRequested)
        {
            Logger.LogWarning("Attachment PUSH was cancelled");
            return;
        }

        Logger.LogInformation($"Preparing to push {PendingAttachmentPushOperations} attachments");

        var attachments = AttachmentSqlHelper.GetPendingUploadAttachments(this).WithCancellation(token);
        var failures = 0;
        var count = 0;
        await foreach (var attachment in attachments)
        {
            if (token.IsCancellationRequested)
            {
                Logger.LogWarning("Aborting attachment push");
                break;
            }

            if (PendingPushOperations > 0)
            {
                if (!SyncInProgress)
                {
                    Logger.LogWarning("Interrupting attachment push to give priority to data table push");
                    // pushAttachments is false here, so the nested sync cannot start another
                    // attachment pass.
                    await SynchronizeAsync(true, false, false, false, token);
                }
                else
                {
                    Logger.LogInformation("Sync is in progress. It will usually push attachments afterwards so skipping it this time.");
                    break;
                }
            }

            try
            {
                Logger.LogInformation("Pushing attachment " + attachment.Id + " to blob storage.");
                count++;
                using var stream = new MemoryStream(attachment.Data);

                var record = await LookupAsync<Record>(attachment.RecordId);

                if (record == null)
                {
                    Logger.LogError("Failed to upload attachment: missing record");
                    Logger.LogWarning("Marking attachment as uploaded since it is orphaned from record");
                    // An attachment whose record is gone is marked uploaded so it is not retried
                    // forever; nothing is sent for it.
                    await Update(attachment.UpdateWith(uploaded: true));
                    continue;
                }

                var formTraitId = GetRecordTypeTraitIdFromRecord(attachment.Id, record);
                if (formTraitId == null)
                {
                    Logger.LogError("Uploading attachment anyway: related record does not contain attachment");
                    Logger.LogInformation($"Uploading attachment {attachment.Id} that record {record.Id} does not reference");
                    // An attachment the record does not reference is still uploaded, under the
                    // placeholder trait id.
                    formTraitId = UnreferencedAttachmentRecordTypeTraitId;
                }

                bool success = await _blobStorageClient.Upload(attachment.Id, formTraitId, record.Id, stream).ConfigureAwait(false);
                if (success)
                {
                    // This local decrement is corrected by the SQL recount once the loop ends.
                    PendingAttachmentPushOperations--;

                    if (deleteLocalCopyOnSuccessfulUpload)
                    {
                        Logger.LogDebug("Deleting local cache of blob " + attachment.Id);
                        await Delete(attachment);
                    }
                    else
                    {
                        // Mark as uploaded but keep data for caching/offline access
                        await Update(attachment.UpdateWith(uploaded: true));
                    }
                }
                else
                {
                    failures++;
                    // Continue processing other attachments, but track failure
                }
            }
            catch (Exception ex) when (ex.IsNetworkException())
            {
                Logger.LogWarning(ex, "Aborting attachment push due to network failure");
                break;
            }
            // Matched by type name.
            catch (Exception ex) when (ex.GetType().Name == nameof(AuthorizationTokenNotAvailableException))
            {
                Logger.LogWarning(ex, "License unavailable to upload attachment");
                break;
            }
            catch (BlobAccessException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                // Not permitted to upload attachments to this project. Retrying can't recover, so stop the whole pass.
                Logger.LogWarning(ex, "Aborting attachment push: not permitted to upload attachments to this project (403)");
                break;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to push blob " + attachment.Id + ".", ex);
                failures++;

                if (failures >= 3)
                {
                    Logger.LogWarning($"Aborting attachment push after {failures} failures and {count} attempts");
                    throw new AttachmentPushFailedException(
                        attachment.Id,
                        attachment.RecordId,
                        attachment.DisplayName,
                        failures,
                        count,
                        PendingAttachmentPushOperations,
                        ex);
                }
            }
        }

        if (count > 0)
        {
            Logger.LogInformation($"Finished pushing {count} Attachments");
            await InvalidatePendingPushAttachments();
        }
    }

    /// <summary>
    /// Waits on the sync lock with no timeout, so a batch never interleaves with a sync, and always
    /// asks the base class to update and reinitialize the operation queue.
    /// </summary>
    public override async Task BatchUpsert<T>(IEnumerable<T> dataobjects)
    {
        if (SyncInProgress)
            Logger.LogWarning("Batch insert will wait for sync to complete");

        await _syncLock.WaitAsync();
        try
        {
            await base.BatchUpsert(dataobjects, true, true);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// This overload ignores its flags, always passing true for both, and does not take the sync
    /// lock.
    /// </summary>
    public override Task BatchUpsert<T>(IEnumerable<T> dataObjects, bool updateOperationQueue, bool? reinitializeOperationQueue = null)
    {
        return base.BatchUpsert(dataObjects, true, true);
    }

    /// <summary>
    /// Clears the closing flag and optionally swaps the breaker. For cloud projects it requires a
    /// provider and stores it before base.Open, because opening wires the auth handlers and clients
    /// from it. Calling base.Open directly avoids the local-only check in the two-argument
    /// override.
    /// </summary>
    public virtual async Task Open(LocalStorageInfo info, IProjectUser currentUser, IAuthorizationTokenProvider authorizationTokenProvider, SyncAuthCircuitBreaker? authCircuitBreaker = null)
    {
        // Reset the closing flag for this store; it is set while a previous store is being torn down.
        _closing = false;

        if (authCircuitBreaker != null)
            _authCircuitBreaker = authCircuitBreaker;

        if (info.IsLocal)
            await base.Open(info, currentUser);
        else
        {
            _authorizationTokenProvider = authorizationTokenProvider ?? throw new ArgumentNullException(nameof(authorizationTokenProvider));
            await base.Open(info, currentUser);
        }
    }

    /// <summary>
    /// Follows the same rules as Open, then goes through the Create override below, so a new
    /// project also marks its attachment recovery scan as finished.
    /// </summary>
    public virtual async Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate template, IAuthorizationTokenProvider authorizationTokenProvider, bool isEmpty = false, SyncAuthCircuitBreaker? authCircuitBreaker = null)
    {
        // Reset the closing flag for the newly-created store. See the comment in Open().
        _closing = false;

        if (authCircuitBreaker != null)
            _authCircuitBreaker = authCircuitBreaker;

        if (info.IsLocal)
            await Create(info, currentUser, template, isEmpty);
        else
        {
            _authorizationTokenProvider = authorizationTokenProvider ?? throw new ArgumentNullException(nameof(authorizationTokenProvider));
            await Create(info, currentUser, template, isEmpty);
        }
    }

    public override async Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate? template = null, bool isEmpty = false)
    {
        await base.Create(info, currentUser, template, isEmpty);

        // A new project has no attachments to check, so mark the uploaded-flag recovery scan as finished.
        try
        {
            // If this save fails, the scan still runs on a later sync; it finds the new project's
            // attachments and finishes quickly.
            await SaveAttachmentUploadRecoveryProgress(AttachmentUploadRecoveryFinished);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to mark the new project as not needing its attachments checked");
        }
    }

    /// <summary>
    /// Whether an attachment should be checked against the cloud: its id must consist only of letters, digits,
    /// underscores and hyphens, and its record must exist locally, be uploadable by this user and reference it.
    /// </summary>
    private async Task<bool> ShouldCheckAttachmentIsInTheCloud(string id, string recordId)
    {
        // An empty id is rejected, as is any id with other characters. For example, "a-b_1" is
        // checked but "a.b" is skipped.
        if (id.Length == 0 || !id.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-'))
        {
            Logger.LogWarning("Skipped checking that attachment {Id} of record {RecordId} is in the cloud: the backend doesn't accept its id", id, recordId);
            return false;
        }

        try
        {
            // Returns true only when the record exists locally, the current user could upload to
            // it, and one of its attachment traits references this id.
            if (await LookupAsync<Record>(recordId) is { } record && CanUploadAttachmentsTo(record) && GetRecordTypeTraitIdFromRecord(id, record) != null)
                return true;
        }
        // The record exists locally but does not read back, so leave the flag alone.
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        {
            Logger.LogWarning(ex, "Skipped checking that attachment {Id} of record {RecordId} is in the cloud: its record doesn't read back", id, recordId);
        }

        return false;
    }

    /// <summary>
    /// Whether this user could have uploaded an attachment to the record in the first place.
    /// </summary>
    private bool CanUploadAttachmentsTo(Record record) => CurrentUser?.Role is { } role
        && (role.HasPermission(Permissions.WriteAnyRecord) || (role.HasPermission(Permissions.WriteOwnData) && record.OwnedById == CurrentUser.Id));

    /// <summary>
    /// How long the uploaded-flag recovery scan may run within a single sync attempt.
    /// </summary>
    private static readonly TimeSpan AttachmentUploadRecoveryTimeBudget = TimeSpan.FromSeconds(15);

    /// <summary>Marks the uploaded-attachment recovery scan as complete, in the id of the last attachment it confirmed.</summary>
    internal const string AttachmentUploadRecoveryFinished = "(finished)";

    /// <summary>
    /// Re-queues the pushes of attachments that are marked uploaded but are missing from the cloud.
    ///
    /// Resumes from where the last attempt stopped, so a large project is checked over successive sync attempts.
    /// Once every attachment has been checked the scan is marked finished and never runs again for that project.
    ///
    /// Best effort: an error stops the scan and the next attempt carries on from the last saved position.
    /// </summary>
    /// <returns>How many attachments were queued for upload this pass, so the caller can report them.</returns>
    internal async Task<int> RecoverAttachmentsMarkedUploaded(CancellationToken token, TimeSpan? timeBudget = null)
    {
        // Walks uploaded attachments in batches of 50, continuing from the saved id. Each
        // attachment that passes the checks but is missing from the blob store is marked not
        // uploaded and counted. Progress is saved after each id, and the budget is checked after
        // each id, so every call checks at least one. An empty batch saves the finished marker.
        var queued = 0;

        // Every check below needs the cloud client.
        if (_blobStorageClient == null)
            return queued;

        try
        {
            var lastChecked = await GetSetting<string?>(AttachmentUploadRecoveryKey, null, SettingType.Offline);
            if (lastChecked == AttachmentUploadRecoveryFinished)
                return queued;

            // Users without WriteOwnData skip the scan without saving progress, so it stays pending
            // for them.
            if (CurrentUser == null || !CurrentUser.Role.HasPermission(Permissions.WriteOwnData))
                return queued;

            var budget = timeBudget ?? AttachmentUploadRecoveryTimeBudget;
            var timer = Stopwatch.StartNew();

            while (true)
            {
                var batch = await AttachmentSqlHelper.GetUploadedAttachmentIds(this, lastChecked ?? "", 50);

                if (batch.Count == 0)
                {
                    Logger.LogInformation("Finished checking that the attachments marked uploaded are in the cloud");
                    await SaveAttachmentUploadRecoveryProgress(AttachmentUploadRecoveryFinished);
                    return queued;
                }

                foreach (var (id, recordId) in batch)
                {
                    // Cancellation throws here and is caught by the outer handler, which logs it
                    // and returns the count queued so far.
                    token.ThrowIfCancellationRequested();

                    if (await ShouldCheckAttachmentIsInTheCloud(id, recordId) && await _blobStorageClient.AttachmentExists(id, token) == false)
                    {
                        Logger.LogError("Queueing an attachment for upload: it was marked uploaded but is missing from the cloud");
                        Logger.LogWarning("Attachment {Id} of record {RecordId} is missing from the cloud", id, recordId);
                        await AttachmentSqlHelper.MarkNotUploaded(this, id);
                        queued++;
                    }

                    lastChecked = id;
                    await SaveAttachmentUploadRecoveryProgress(id);

                    // Stop once the budget is spent. The next sync attempt resumes here.
                    if (timer.Elapsed >= budget)
                        return queued;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Stopped checking that the attachments marked uploaded are in the cloud");
        }

        return queued;
    }

    /// <summary>
    /// The offline setting holding <see cref="RecoverAttachmentsMarkedUploaded"/>'s progress, in the id of the last
    /// attachment checked.
    /// </summary>
    internal const string AttachmentUploadRecoveryKey = "AttachmentUploadRecovery";

    /// <summary>
    /// Saves the recovery scan's progress as an offline setting written directly into the offline store, and drops
    /// any cached copy of the setting.
    /// </summary>
    private async Task SaveAttachmentUploadRecoveryProgress(string value)
    {
        // The client is reopened first if needed, because the serializer below comes from it. If
        // serialization yields no JObject, nothing is written, but the cached setting is still
        // dropped so GetSetting reads the stored value.
        await SoftReopenIfClientIsNull();
        var setting = new Setting(AttachmentUploadRecoveryKey, null, value, (string?)null, SettingType.Offline);
        if (DataSyncClient.Serializer.Serialize(setting.Entity, null) is JObject item)
            await Store!
                .UpsertAsync(SettingTable.TableName, [item], true);

        Cache.TryRemove((UintaDataType.Setting, setting.Id), null, false);
    }

    /// <summary>
    /// Applies only when the raw server result names that foreign key. The record is read locally,
    /// or else from the error payload. Its orphaned or deleted trait data is stripped, and the
    /// record is saved again, which queues a new push.
    /// </summary>
    private async Task<bool> TryDeleteOrphanedTraitData(TableOperationError error, string id)
    {
        const string pictureDataError = "FK_uinta_record_type_trait_record";
        if (!(error.RawResult?.Contains(pictureDataError) ?? false))
            return false;

        // The bad data may have been removed already, so now we need to find the record and fix it.
        Logger.LogInformation("Checking record for orphaned trait data");
        var record = await LookupAsync<Record>(id)
                     ?? (await error.Item!.ToObject<RecordEntity>()!.ToDomainObject(this))! as Record;
        if (record != null)
        {
            var fixedRecord = await record.RemoveOrphanedOrDeletedTraitData();
            Logger.LogInformation($"Record {record.Id} with {record.TraitData.Count} trait data will reduce to {fixedRecord.TraitData.Count}");
            await Update(fixedRecord);
            return true;
        }

        Logger.LogWarning("Failed to find record " + id);
        return false;
    }

    /// <summary>
    /// Whether a failed push is a foreign key violation, reported by the API as a "Foreign key violation error" detail.
    /// </summary>
    internal static bool IsForeignKeyViolation(TableOperationError error) =>
        error.Result?.ToObject<ObjectResult>()?.Detail?.Contains("Foreign key violation error") ?? false;

    /// <summary>
    /// Whether either parent record a link references is missing locally.
    /// </summary>
    internal async Task<bool> LinkParentRecordIsMissing(string sourceRecordId, string targetRecordId)
    {
        // Both lookups always run, and the link counts as orphaned when either record is missing.
        var sourceExists = await Exists(UintaDataType.Record, sourceRecordId);
        var targetExists = await Exists(UintaDataType.Record, targetRecordId);
        return !sourceExists || !targetExists;
    }

    /// <summary>
    /// Discards a link push the server keeps rejecting on a foreign key violation because a parent record is gone, so
    /// the rest of the queue can still push.
    /// </summary>
    internal async Task<bool> TryDiscardOrphanedLink(TableOperationError error, string id)
    {
        // Returns false when the link payload cannot be read or both parent records still exist,
        // leaving the operation to the normal retry rules.
        var link = error.Item?.ToObject<LinkEntity>();
        if (link == null)
        {
            Logger.LogWarning("Could not read link payload for foreign-key-violating link operation {Id}; leaving it in the queue for normal retry handling", id);
            return false;
        }

        if (!await LinkParentRecordIsMissing(link.RecordId, link.TargetRecordId))
            return false;

        Logger.LogWarning($"Discarding orphaned link {id}: source record {link.RecordId}, target record {link.TargetRecordId}. " +
                          "A parent record is gone locally and on the server so the link can never be pushed.");

        return await DiscardOrphanedOperation(error, "orphaned link");
    }

    /// <summary>
    /// Whether a parent the record type trait references (record type, trait or related record type) is missing locally.
    /// </summary>
    internal async Task<bool> RecordTypeTraitParentIsMissing(string recordTypeId, string traitId, string? relatedRecordTypeId = null)
    {
        // Parents are checked in order, and the first missing one settles the answer.
        if (!await Exists(UintaDataType.RecordType, recordTypeId))
            return true;
        if (!await Exists(UintaDataType.Trait, traitId))
            return true;
        if (relatedRecordTypeId != null && !await Exists(UintaDataType.RecordType, relatedRecordTypeId))
            return true;
        return false;
    }

    /// <summary>
    /// Discards a record type trait push the server keeps rejecting on a foreign key violation because one of its
    /// parents is gone. Mirrors <see cref="TryDiscardOrphanedLink"/> for the record type tables.
    /// </summary>
    internal async Task<bool> TryDiscardOrphanedRecordTypeTrait(TableOperationError error, string id)
    {
        var recordTypeTrait = error.Item?.ToObject<RecordTypeTraitEntity>();
        if (recordTypeTrait == null || !await RecordTypeTraitParentIsMissing(recordTypeTrait.RecordTypeId, recordTypeTrait.TraitId, recordTypeTrait.RelatedRecordTypeId))
            return false;

        Logger.LogWarning($"Discarding orphaned record type trait {id}: a parent (record type {recordTypeTrait.RecordTypeId}, trait {recordTypeTrait.TraitId}, " +
                          $"related record type {recordTypeTrait.RelatedRecordTypeId ?? "<none>"}) is gone locally and on the server so it can never be pushed.");

        return await DiscardOrphanedOperation(error, "orphaned record type trait");
    }

    /// <summary>
    /// Last-resort discard for a push the server keeps rejecting on a foreign key violation.
    /// </summary>
    private async Task<bool> TryDiscardOrphanedItem(TableOperationError error, string id)
    {
        // Only foreign-key violations on links or record type traits can be discarded; any other
        // table returns false.
        if (!IsForeignKeyViolation(error))
            return false;

        switch (error.TableName)
        {
            case "uinta_link": return await TryDiscardOrphanedLink(error, id);
            case "uinta_record_type_trait": return await TryDiscardOrphanedRecordTypeTrait(error, id);
            default: return false;
        }
    }

    /// <summary>
    /// Removes a <see cref="Microsoft.Datasync.Client.Offline.Queue.TableOperationError"/> from the offline queue in its
    /// own transaction, rolled back if a query fails.
    /// </summary>
    private async Task<bool> DiscardOrphanedOperation(TableOperationError error, string description)
    {
        // The discard runs between BEGIN and COMMIT. A SQLite failure rolls back and returns
        // false. Any other exception skips the commit, so the finally block rolls back before the
        // exception propagates.
        var transactionActive = false;

        try
        {
            ExecuteNonQuery("BEGIN", null);
            transactionActive = true;

            await error.CancelAndDiscardItemAsync();

            ExecuteNonQuery("COMMIT", null);
            transactionActive = false;
            return true;
        }
        catch (Exception ex) when (ex is SQLiteException || ex.InnerException is SQLiteException)
        {
            Logger.LogWarning(ex, "Failed to discard " + description);

            ExecuteNonQuery("ROLLBACK", null);
            transactionActive = false;

            return false;
        }
        finally
        {
            if (transactionActive)
            {
                Logger.LogWarning("Rolling back transaction to prevent leaving the database locked");
                ExecuteNonQuery("ROLLBACK", null);
            }
        }
    }

    /// <summary>
    /// Requeues a failed push operation for the item with the given id.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    /// <exception cref="FailedToPushItemException">The item could not be pushed and should be reported to the caller</exception>
    private async Task<bool> ReQueueFailedItem(TableOperationError error, string id)
    {
        // Maps the table name to its entity type. An unknown table throws
        // InvalidOperationException, which HandleSyncErrors does not catch.
        return error.TableName switch
        {
            "uinta_record_type" => await ReQueueItem<RecordType>(error, id),
            "uinta_trait" => await ReQueueItem<Trait>(error, id),
            "uinta_record_type_trait" => await ReQueueItem<RecordTypeTrait>(error, id),
            "uinta_template_data" => await ReQueueItem<TemplateData>(error, id),
            "uinta_record" => await ReQueueItem<Record>(error, id),
            "uinta_link" => await ReQueueItem<Link>(error, id),
            "uinta_setting" => await ReQueueItem<Setting>(error, id),
            "uinta_user" => await ReQueueItem<ProjectUser>(error, id),
            _ => throw new InvalidOperationException($"Tried to requeue an unsupported item {error.TableName}"),
        };
    }

    /// <summary>
    /// An unknown table throws, and the exception escapes the progress handler that calls this.
    /// </summary>
    private async Task<UintaEntityBase?> GetItemAsync(string table, string id)
    {
        return table switch
        {
            "uinta_record_type" => await RecordTypeTable.GetItemAsync(id),
            "uinta_trait" => await TraitTable.GetItemAsync(id),
            "uinta_record_type_trait" => await RecordTypeTraitTable.GetItemAsync(id),
            "uinta_template_data" => await TemplateDataTable.GetItemAsync(id),
            "uinta_record" => await RecordTable.GetItemAsync(id),
            "uinta_link" => await LinkTable.GetItemAsync(id),
            "uinta_setting" => await SettingTable.GetItemAsync(id),
            "uinta_user" => await UserTable.GetItemAsync(id),
            _ => throw new InvalidOperationException($"Unsupported table {table}"),
        };
    }

    /// <summary>
    /// Called before <see cref="ReQueueItem{T}"/> looks up the item. Does nothing by default.
    /// </summary>
    protected virtual void OnRequeueMaterialize(string tableName, string id)
    {
    }

    /// <summary>
    /// Bumps the item's retry count on each call. From the third call on, a record retry first
    /// tries the trait-data fix; from the fourth, an orphan discard is tried and otherwise
    /// FailedToPushItemException is thrown. Then inserts and updates are requeued, rewritten or
    /// replaced according to the server's answer.
    /// </summary>
    private async Task<bool> ReQueueItem<T>(TableOperationError error, string id) where T : UintaObject
    {
        OnRequeueMaterialize(error.TableName, id);
        T? item;
        try
        {
            item = await LookupAsync<T>(id);
        }
        catch (ArgumentNullException ex)
        {
            // The item references data that doesn't exist locally, so it can't be read back. Try to discard it as an
            // orphan, otherwise report it as an item that failed to push.
            Logger.LogWarning(ex, $"Failed to materialize {error.TableName} {id} while requeuing; it references data that no longer exists locally");

            if (await TryDiscardOrphanedItem(error, id))
            {
                _pushItemRetryTracker.Remove(id);
                return true;
            }

            var missingItem = error.Item?.ToObject<PushConflictDataObject>()
                              ?? new PushConflictDataObject(UintaDataTypeExtensions.FromTableName(error.TableName), id);

            throw new FailedToPushItemException(missingItem, error.ToString() ?? string.Empty);
        }

        if (item != null)
        {
            Logger.LogInformation("Requeuing item for push. Id: " + id);
            _pushItemRetryTracker.TryGetValue(id, out var failedCount);
            if (failedCount > 1 && error.TableName == RecordTable?.TableName
                && await TryDeleteOrphanedTraitData(error, id))
            {
                return true;
            }

            if (failedCount >= 3)
            {
                if (await TryDiscardOrphanedItem(error, id))
                {
                    _pushItemRetryTracker.Remove(id);
                    return true;
                }

                throw new FailedToPushItemException(item, error.ToString() ?? string.Empty);
            }

            _pushItemRetryTracker[id] = failedCount + 1;

            if (error.OperationKind == TableOperationKind.Insert)
            {
                // When the server answered with a different id, the queued insert is discarded and
                // the item is inserted again with foreign keys off; the finally block turns them
                // back on. When the ids match, the queued kind and state are rewritten for that
                // id, as the log line says.
                if (id != error.Result?.GetValue("id", StringComparison.InvariantCultureIgnoreCase)?.Value<string>())
                {
                    Logger.LogInformation("Discarding item and reinserting it");
                    // Foreign keys are switched off while the item is discarded and inserted again
                    SwitchForeignKeys(false);
                    try
                    {
                        await error.CancelAndDiscardItemAsync();
                        await Insert(item);
                    }
                    finally
                    {
                        // reactivate all keys
                        SwitchForeignKeys(true);
                    }
                }
                else
                {
                    Logger.LogError("Changing operation from an insert to an update");
                    ExecuteNonQuery("Update __operations Set kind = 3 Where itemId = '" + id.Replace("'", "''") + "'", null);
                    ExecuteNonQuery("Update __operations Set state = 0 Where itemId = '" + id.Replace("'", "''") + "'", null);
                }
            }
            else if (error.OperationKind == TableOperationKind.Update)
            {
                // An update the server answers with NotFound is rewritten the other way. Any other
                // update is requeued with the item payload from the error.
                if (error.Status == HttpStatusCode.NotFound)
                {
                    Logger.LogError("Changing operation from an update to an insert");
                    ExecuteNonQuery("Update __operations Set kind = 2 Where itemId = '" + id.Replace("'", "''") + "'", null);
                    ExecuteNonQuery("Update __operations Set state = 0 Where itemId = '" + id.Replace("'", "''") + "'", null);
                }
                else
                {
                    await error.UpdateOperationAsync(error.Item!);
                }
            }
            else
            {
                throw new InvalidOperationException($"Tried to requeue an operation that is not supported. Operation: {error.OperationKind}");
            }

            return true;
        }

        // The item is gone locally. A discard counts as requeued; otherwise the result is false,
        // and HandleSyncErrors records no silent failure for it.
        if (await TryDiscardOrphanedItem(error, id))
        {
            _pushItemRetryTracker.Remove(id);
            return true;
        }

        Logger.LogError("Cannot requeue item. It does not exist locally");
        return false;
    }

    /// <summary>
    /// Delays pulls until pushes have completed
    /// </summary>
    /// <returns></returns>
    private async Task<bool> WaitToSync()
    {
        // Waits up to four minutes for the running sync's lock and releases it at once. Returns
        // false on timeout, when the last pull-bearing sync was under a minute ago and no push is
        // pending, or when the store closed meanwhile.
        var waitTimer = Stopwatch.StartNew();
        Logger.LogInformation("Sync already in progress");

        var success = await _syncLock.WaitAsync(TimeSpan.FromMinutes(4));

        if (!success)
        {
            Logger.LogWarning($"Sync was already in progress and did not completed in the expected time after waiting {_syncTimer.Elapsed.TotalMinutes:N2} min");
            return false;
        }

        Logger.LogDebug($"Received queued sync lock after waiting {waitTimer.ElapsedMilliseconds} ms");
        _syncLock.Release();

        if (LastSync.TotalMinutes < 1 && PendingPushOperations == 0)
        {
            Logger.LogInformation($"Awaited previous sync to complete after {waitTimer.ElapsedMilliseconds}");
            return false;
        }

        if (Store == null)
        {
            Logger.LogInformation("Storage was closed while waiting");
            return false;
        }
        Logger.LogInformation($"Proceeding with queued sync. Last sync: {LastSync} Pending push: {PendingPushOperations}");

        return true;
    }

    protected virtual void RaiseSyncStateChanged()
    {
        SyncStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task InvalidatePendingPushAttachments()
    {
        // The count comes from the database, and SyncStateChanged is raised only when it changes.
        var pendingCount = await AttachmentSqlHelper.GetPendingUploadAttachmentCount(this);
        if (PendingAttachmentPushOperations != pendingCount)
        {
            PendingAttachmentPushOperations = pendingCount;
            RaiseSyncStateChanged();
        }
    }

    protected override Task RaiseDataChanged(DataObjectChangedEventArgs e)
    {
        // Any data change may add queued operations, so sync state listeners are told before the
        // base class raises its own event.
        RaiseSyncStateChanged();

        return base.RaiseDataChanged(e);
    }

    /// <summary>
    /// Trait id attached to uploads whose record does not reference the attachment.
    /// </summary>
    internal const string UnreferencedAttachmentRecordTypeTraitId = "unreferenced-attachment";
    /// <summary>
    /// Scans the record's attachment-typed traits and reads each JObject value as AttachmentInfo.
    /// It returns the key of the first trait holding this attachment id, or null when none does.
    /// </summary>
    private static string? GetRecordTypeTraitIdFromRecord(string attachmentId, Record record)
    {
        // Search for file related to the given blob id
        foreach (var (id, traitData) in record.TraitData.Where(x => x.Value.DataType == DataType.Attachment))
        {
            foreach (var value in traitData.GetValues())
            {
                // Attachment trait values are stored as JObjects; match them by id.
                if (value is JObject jObject && jObject.ToObject<AttachmentInfo>() is { } attachment && attachment.Id == attachmentId)
                {
                    return id;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the non-public Id property of TableOperationError by reflection; the attribute keeps
    /// that property from being trimmed. It returns null if the property is absent.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TableOperationError))]
    internal static PropertyInfo? GetDataSyncTableOperationErrorIdProperty()
    {
        return typeof(TableOperationError).GetProperty("Id", BindingFlags.NonPublic | BindingFlags.Instance);
    }

    /// <summary>
    /// Only Complete lets PushAllTables go on to the next table; every other value ends the chain
    /// and is turned into a sync outcome by SynchronizeAsync.
    /// </summary>
    private enum TablePushResult
    {
        Complete,
        CancelledByNetworkError,
        CancelledByAuthenticationError,
        Aborted,
        /// <summary>
        /// The push refused an item for a fatal server reason. Neither a network failure nor an auth failure, so the
        /// caller uses it to avoid feeding it into the auth circuit breaker.
        /// </summary>
        AbortedByFatalError,
    }

    /// <summary>
    /// Signals a push abort that is neither an auth failure nor a network failure, so it must not be counted against
    /// the auth circuit breaker.
    /// </summary>
    private sealed class BreakerNeutralPushAbortException : Exception
    {
    }
}
