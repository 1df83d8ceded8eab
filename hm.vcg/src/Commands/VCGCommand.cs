using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;
using Microsoft.Extensions.Logging;
using DevicePropertyMetadata = ELBELIA.Devices.DeviceProperties.DevicePropertyMetadata;
using Resource = ELBELIA.Devices.VCG.Properties.Resources;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
///     Base class for all VCG device commands. Sets up the send command and asynchronous command syntax
/// </summary>
public abstract class VCGCommand : IVCGCommand {
    /// <summary>
    ///     Node ID for the bridge to receive all commands, including commands from other bridges
    /// </summary>
    public const byte ReceiveAllNodeId = 0;

    private readonly Stopwatch _lastSendTimer = new Stopwatch();

    private int? _cyclicalSendInterval;

    private CanData _lastSent;

    private string _pendingCommandName;

    private ImmutableList<DeviceCommandResult> _pendingResults = ImmutableList<DeviceCommandResult>.Empty;

    /// <summary>
    ///     Constructor requires the command key, device communication interface, and logger factory
    /// </summary>
    protected VCGCommand( int commandKey, IVCGCommunication device, ILoggerFactory loggerFactory ) {
        Device = device;
        // The logger category is the default name, so it stays the same even when a derived class
        // overrides Name.
        Logger = loggerFactory.CreateLogger( GetDefaultCommandName() );
        CommandKey = commandKey;
        TimeoutProvider = new TimeoutProvider();
        // The timeout is raised from the TimeoutProvider, which may be on another thread than the
        // send; OnCommandTimeout checks IsPending first for that reason.
        TimeoutProvider.TimeoutOccurred += ( _, _ ) => {
            OnCommandTimeout();
        };
    }

    /// <summary>
    ///     Node ID of the destination device
    /// </summary>
    public byte ReceiverNodeId { get; protected internal set; } = VCG.GatewayNodeId;

    /// <summary>
    ///     The command timeout, in milliseconds
    /// </summary>
    public int? Timeout { get; set; } = 1100;

    /// <summary>
    ///     The last data sent by this command
    /// </summary>
    protected CanData LastSent {
        get => _lastSent;
        private set {
            _lastSent = value;
            _lastSendTimer.Restart();
        }
    }

    /// <summary>
    ///     The last send type of the command
    /// </summary>
    protected CanCommandType LastType { get; private set; }

    /// <summary>
    ///     Command type sent with the command
    /// </summary>
    protected abstract CanCommandType Type { get; }

    /// <summary>
    ///     Logger for the command
    /// </summary>
    protected ILogger Logger { get; }

    /// <inheritdoc />
    public async ValueTask DisposeAsync() {
        await DisposeAsyncCore();
        GC.SuppressFinalize( this );
    }

    /// <summary>
    ///     Provides the command timeout
    /// </summary>
    public TimeoutProvider TimeoutProvider { get; }

    /// <summary>
    ///     Cyclical interval of the command, if null the command is not cyclical
    /// </summary>
    public int? CyclicalSendInterval {
        get => _cyclicalSendInterval;
        protected internal set {
            // Null is allowed and means not cyclical; zero or negative is rejected. A null
            // comparison is false, so null never throws.
            if ( value <= 0 ) {
                throw new InvalidOperationException( "Cyclical interval cannot be less than or equal to 0" );
            }

            _cyclicalSendInterval = value;
        }
    }

    /// <summary>
    ///     Returns the interface for the device
    /// </summary>
    public IVCGCommunication Device { get; }

    /// <inheritdoc />
    public virtual string Name => GetDefaultCommandName();

    /// <summary>
    ///     Unique key that distinguished VCG commands
    /// </summary>
    public int CommandKey { get; }

    /// <inheritdoc />
    public bool IsPending => _pendingResults.Count > 0;

    /// <summary>
    ///     If the command failed, this contains the exception
    /// </summary>
    public Exception Exception { get; private set; }

    /// <summary>
    ///     Specifies whether the command should fail silently. If this is <see langword="true" />, the command failure event
    ///     will not be
    ///     raised and command will be marked as successful.
    /// </summary>
    /// <remarks>
    ///     Note that <paramref name="FailSilently" /> will no longer fail silently if the command timed out. Time outs are
    ///     always raised.
    /// </remarks>
    public bool FailSilently { get; set; }

    /// <summary>
    ///     If true or false, this overrides the default value of the returned e.CanRetry
    /// </summary>
    public bool? OverrideCanRetry { get; set; }

    /// <summary>
    ///     The elapsed time since the last send. If the command has never been sent,
    ///     this returns TimeSpan.MaxValue
    /// </summary>
    public TimeSpan LastSendElapsed {
        get {
            // The timer first runs when LastSent is set, so a command never sent reports
            // TimeSpan.MaxValue instead of zero.
            if ( !_lastSendTimer.IsRunning ) {
                return TimeSpan.MaxValue;
            }

            return _lastSendTimer.Elapsed;
        }
    }

    /// <summary>
    ///     Stores the name of the command that is currently pending. This is important when resetting a command that has timed
    ///     out because the command name cannot be reliably retrieved after the event has been raised. The property is internal
    ///     so that derived types can override it, to support commands that jump between different command types, but cannot be
    ///     reset by design.
    /// </summary>
    public virtual string PendingCommandName {
        // Falls back to Name when no command is pending.
        get => _pendingCommandName ?? Name;
        protected internal set {
            // Once a name is set, a new non-null name is only logged, and stored only when CAN
            // logging is enabled; otherwise the first name is kept until it is cleared with null.
            if ( _pendingCommandName != null && value != null ) {
                if ( SerialCanPort.CANLoggingEnabled ) {
                    Logger.LogDebug( "CMD: {PendingCommand}", _pendingCommandName );
                } else {
                    return;
                }
            }

            _pendingCommandName = value;
        }
    }

    /// <summary>
    ///     Tests command equality via the command key
    /// </summary>
    public bool Equals( IVCGCommand other ) {
        if ( other == null ) {
            return false;
        }

        if ( ReferenceEquals( this, other ) ) {
            return true;
        }

        // Commands are equal only when both key and runtime type match, so different command
        // classes sharing a key stay distinct.
        return CommandKey == other.CommandKey && GetType() == other.GetType();
    }

    /// <inheritdoc />
    public override bool Equals( object obj ) {
        if ( obj == null ) {
            return false;
        }

        if ( ReferenceEquals( this, obj ) ) {
            return true;
        }

        if ( obj.GetType() != GetType() ) {
            return false;
        }

        return Equals( ( IVCGCommand ) obj );
    }

    /// <inheritdoc />
    public override int GetHashCode() {
        // Hash uses the key alone, which stays consistent with Equals because equal commands share
        // a key.
        return CommandKey;
    }

    /// <summary>
    ///     Sends the default command
    /// </summary>
    public Task Send() {
        return Send( false, Type );
    }

    /// <summary>
    ///     Retries the last command with the overridden data
    /// </summary>
    public Task Send( bool isRetry ) {
        // Uses the current SendData only when nothing was sent before; otherwise the base Send
        // replaces it with LastSent.
        return Send( isRetry, Type, SendData, Timeout );
    }

    /// <summary>
    ///     Marks the command as complete
    /// </summary>
    public ValueTask CompleteCommand( bool completedSynchronously = false ) {
        return CompleteCommand( null, completedSynchronously );
    }

    /// <summary>
    ///     Marks the command as failed. This fires the <see cref="FailedCommand" /> event.
    /// </summary>
    /// <param name="ex">Exception to send with the event.</param>
    public ValueTask FailCommand( Exception ex, bool synchronous = false ) {
        return CompleteCommand( ex, synchronous );
    }

    /// <summary>
    ///     Raised when a command fails
    /// </summary>
    public event EventHandler<ErrorEventArgs> PreviewCommandFailed;

    /// <summary>
    ///     Resets the command from its current state. Fails any oustanding commands.
    /// </summary>
    public virtual void Reset() {
        // Outstanding results are completed with a failure so that no awaiting Send is left
        // blocked by a reset.
        if ( _pendingResults.Count > 0 ) {
            Logger.LogWarning( "Pending commands existed when {0} was reset", Name );
            foreach ( var r in _pendingResults ) {
                r.Complete( new DeviceCommandException() );
            }
        }

        // Cleared atomically after the loop; a result added between the two is dropped without
        // completion.
        ImmutableInterlocked.Update( ref _pendingResults, l => l.Clear() );
        FailSilently = false;
        PendingCommandName = null;
    }

    /// <summary>
    ///     Override to send data
    /// </summary>
    public abstract CanData SendData { get; }

    /// <summary>
    ///     Indicates if the command is used for unsolicited messages
    /// </summary>
    public abstract bool IsHandler { get; }

    /// <summary>
    ///     Implemented by derived types to handle response data
    /// </summary>
    public abstract ValueTask ProcessReply( CanDataReceivedEventArgs args );

    /// <summary>
    ///     Marks the command as complete
    ///     <param name="ex">The exception that occurred, or null</param>
    ///     <param name="completedSynchronously">
    ///         If this is being completed synchronously, we don't need to do this
    ///         asynchronously
    ///     </param>
    /// </summary>
    protected virtual async ValueTask CompleteCommand( Exception ex, bool completedSynchronously = false ) {
        Exception = ex;
        TimeoutProvider.Stop();

        // Completing a handler in under 1 ms is not logged, to keep out the noise from handlers
        // completed right after sending.
        if ( Type != CanCommandType.Handler || _lastSendTimer.ElapsedMilliseconds >= 1 ) // dumb edge case
        {
            Logger.LogDebug( "Completing {0}({1}) after {2} ms and {3} pending results. {4}", Name, PendingCommandName, _lastSendTimer.ElapsedMilliseconds,
                _pendingResults.Count, ex?.Message );
        }

        // Completion with nothing pending is logged but still proceeds, so failure notification
        // and the flag resets still happen.
        if ( _pendingResults.Count == 0 ) {
            Logger.LogDebug( "No command pending for {0} when command was completed", Name );
        }

        // Only a failure asks the device for a verdict; a plain completion leaves e null, so the
        // pending results below complete with success.
        var e = ex != null ? await NotifyCommandFailed( ex, _pendingResults.ToArray() ).ConfigureAwait( false ) : null;
        // A retry keeps the pending results and the pending name intact, so the awaiting Send
        // calls stay blocked until the resent data gets a reply or fails again.
        if ( e?.Retry == true ) {
            Send( true ).SafeFireAndForget();
        } else {
            var pendingResults = ImmutableList<DeviceCommandResult>.Empty;
            // The list is swapped for an empty one in a single atomic step, so results added by a
            // concurrent Send land in the new list and are not completed by this call.
            ImmutableInterlocked.Update( ref _pendingResults, l => {
                pendingResults = l;
                return l.Clear();
            } );

            PendingCommandName = null;

            // A result that is already complete is skipped, and the results listed after it are
            // still completed.
            foreach ( var result in pendingResults ) {
                if ( result.IsComplete ) {
                    continue;
                }

                // Abort takes precedence over the exception: results are cancelled rather than
                // faulted.
                if ( e?.Abort == true ) {
                    result.Cancel();
                    continue;
                }

                // Ignore turns a failure into a success for the awaiting callers, while Exception
                // still holds the error set above.
                if ( ex != null && e?.Ignore != true ) {
                    result.Complete( ex );
                } else {
                    result.Complete();
                }
            }

            FailSilently = false;
        }
    }

    /// <summary>
    ///     Overridden by derived class to perform command cleanup on the async dispose pattern
    /// </summary>
    protected virtual ValueTask DisposeAsyncCore() {
        TimeoutProvider.Dispose();
        return default;
    }

    /// <summary>
    ///     Notifies the processor that a command failed, firing the <see cref="FailedCommand" /> event on the device.
    /// </summary>
    /// <param name="ex">The exception that occurred</param>
    protected virtual async Task<ErrorEventArgs> NotifyCommandFailed( Exception ex, DeviceCommandResult[] pendingResults ) {
        var msg = string.Format( ELBELIA.Devices.Properties.Resource.VCGDevice_NotifyCommandFailed_Format, PendingCommandName, ex.Message );
        var e = new ErrorEventArgs( msg, new DeviceCommandException( msg, ex ) );
        RaisePreviewCommandFailed( e );

        // A PreviewCommandFailed subscriber that sets any of these flags stops the failure from
        // reaching the command processor or the device.
        if ( e.Ignore || e.Retry || e.Abort ) {
            Logger.LogDebug( "Command failure for '{0}' was handled externally. Automatic failure handling will not be performed.", PendingCommandName );
            return e;
        }

        var processor = Device.CommandProcessor;
        if ( processor != null ) {
            // Exception is normally already set by CompleteCommand; this only fills it when
            // NotifyCommandFailed is reached some other way.
            Exception ??= ex;
            return await processor.NotifyCommandFailed( this ).ConfigureAwait( false );
        }

        Logger.LogError( "Command processor was not initialized when command {0} failed with error {1}", Name, ex );
        // Fallback when no processor exists: a VCGDevice can still decide the outcome, otherwise
        // the unhandled args come back and the results fault with the exception.
        if ( Device is VCGDevice d ) {
            return await d.NotifyCommandFailed( this ).ConfigureAwait( false );
        }

        return e;
    }

    /// <summary>
    ///     Overridden by derived types to notify of command timeouts. The default behavior is to fail the pending command
    ///     with a timeout exception
    /// </summary>
    protected virtual void OnCommandTimeout() {
        // A reply may complete the command just before the timer fires; in that case the late
        // timeout is dropped.
        if ( !IsPending ) {
            Logger.LogDebug( "Command '{0}' was no longer pending when timeout occurred", Name );
            return;
        }

        var msg = $"{PendingCommandName} timed out after {TimeoutProvider.Timeout} ms";
        Logger.LogWarning( msg );

        // The failure runs without being awaited so the timeout event handler returns at once;
        // errors go to the logger.
        FailCommand( new DeviceCommandTimedOutException( msg ) ).AsTask().SafeFireAndForget( Logger );
    }

    /// <summary>
    ///     Raises the <see cref="PreviewCommandFailed" /> event
    /// </summary>
    /// <param name="e">Contains event data</param>
    protected virtual void RaisePreviewCommandFailed( ErrorEventArgs e ) {
        PreviewCommandFailed?.Invoke( this, e );
    }

    /// <summary>
    ///     Sends CAN data to the device
    /// </summary>
    /// <param name="isRetry">Indicates whether this Send is a retry</param>
    /// <param name="type">The command type of the command</param>
    /// <param name="data">The data to send, if any</param>
    /// <param name="timeout">Overrides the default command timeout</param>
    /// <exception cref="DeviceCommandException">Thrown if the CAN port is not connected</exception>
    /// <returns></returns>
    protected virtual async Task Send( bool isRetry, CanCommandType type, CanData data = null, int? timeout = null ) {
        // A retry resends exactly what was last sent, including its type, ignoring the data and
        // type passed in; on the first send LastSent is null and the arguments are used.
        if ( isRetry
             && LastSent is not null ) {
            data = LastSent;
            type = LastType;
        }

        data ??= SendData;

        if ( IsPending && !isRetry && type != CanCommandType.Handler ) {
            Logger.LogWarning( "Command {0} was pending previously", Name );
        }

        timeout ??= Timeout;

        // Handler sends never arm the watchdog, since no reply is awaited for them.
        if ( timeout is not null && type != CanCommandType.Handler ) {
            // On a retry the watchdog is simply restarted; only a fresh send over a running
            // watchdog is logged.
            if ( TimeoutProvider.IsRunning && !isRetry ) {
                Logger.LogWarning( "Previous watchdog existed for '{0}' when it was sent again", Name );
                TimeoutProvider.Stop();
            }

            TimeoutProvider.Start( timeout.Value );
        }

        var result = new DeviceCommandResult( CommandKey );
        // Handler sends add no pending result, so IsPending and the timeout logic ignore them.
        if ( type != CanCommandType.Handler ) {
            AddPendingResult( result );
        }

        // For a cyclical handler the first data is kept as LastSent and later sends only restart
        // the timer, so LastSendElapsed measures time since the last cycle.
        if ( CyclicalSendInterval is null
             || type != CanCommandType.Handler
             || LastSent == null ) {
            LastSent = data;
            LastType = type;
        } else {
            _lastSendTimer.Restart();
        }

        // Cyclical handler sends are logged only when CAN logging is on or on retry, to keep
        // periodic traffic out of the debug log.
        if ( CyclicalSendInterval is null
             || type != CanCommandType.Handler || SerialCanPort.CANLoggingEnabled
             || isRetry ) {
            Logger.LogDebug( "OUT: {0} - TTL:{1} {2}", PendingCommandName, timeout, data );
        }

        var processor = Device.CommandProcessor;
        // With no usable processor the command fails at once; awaiting the result then rethrows
        // that failure to the caller unless it was ignored, retried or cancelled.
        if ( processor is null or {IsEnabled: false} ) {
            await FailCommand( new DeviceCommandException( $"{Resource.VCGCommand_Send_CAN_port_is_not_connected_to_send_command_}{PendingCommandName}" ), synchronous:true ).ConfigureAwait( false );
            // If the failure verdict was a retry, this await waits on the resent command.
            await result.ConfigureAwait( false );
        } else {
            await processor.Send( this, data, type ).ConfigureAwait( false );
            if ( type == CanCommandType.Handler ) {
                // A cyclical handler stays open across sends; only a one-shot handler is completed
                // right after sending.
                if ( CyclicalSendInterval is null or <= 0 ) {
                    await CompleteCommand( completedSynchronously:true ).ConfigureAwait( false );
                }
            } else {
                // Blocks until a reply, failure or timeout completes this result.
                await result.ConfigureAwait( false );
            }
        }
    }

    /// <summary>
    ///     Gets the default command name.
    /// </summary>
    private string GetDefaultCommandName() {
        // For example "SetSpeedCommand" becomes "SetSpeed" and "StatusHandler" becomes "Status".
        // "Commands" is removed first so that no trailing "s" is left behind.
        return GetType().Name.Replace( "Commands", string.Empty ).Replace( "Command", string.Empty )
            .Replace( "Handler", string.Empty );
    }

    #region Property Helpers

    /// <inheritdoc cref="ComponentContainer.CreateProperty{T}" />
    public static DeviceProperty<T> CreateProperty<T>( DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata propertyValueMetadata = null,
                                                       object defaultValue = null, ComponentContainer parent = null,
                                                       [CallerMemberName] string propertyName = null ) =>
        ComponentContainer.CreateProperty<T>( propertyName, propertyMetadata, propertyValueMetadata, defaultValue, parent );

    /// <summary>
    ///     Compares commands for equality
    /// </summary>
    public static bool operator ==( VCGCommand left, VCGCommand right ) {
        return Equals( left, right );
    }

    /// <summary>
    ///     Compares commands for equality
    /// </summary>
    public static bool operator !=( VCGCommand left, VCGCommand right ) {
        return !Equals( left, right );
    }

    /// <summary>
    ///     Adds the pending result
    /// </summary>
    protected void AddPendingResult( DeviceCommandResult result ) {
        ImmutableInterlocked.Update( ref _pendingResults, l => l.Add( result ) );
    }

    /// <summary>
    ///     Applies a timeout dependency to the timeout the command will listen for. This overrides the
    ///     default behavior of the command.
    ///     For instance, a dependency can be take on the Baud Rate property such that when the baud rate
    ///     is raised, the timeout will be a different value when the command is sent.
    /// </summary>
    protected void AddTimeoutDependency( DevicePropertyTimeoutDependency dep ) {
        TimeoutProvider.AddDependency( dep );
    }

    /// <summary>
    ///     Applies a timeout dependency to the timeout the command will listen for. This overrides the
    ///     default behavior of the command.
    ///     For instance, a dependency can be take on the Baud Rate property such that when the baud rate
    ///     is raised, the timeout will be a different value when the command is sent.
    /// </summary>
    protected void AddTimeoutDependency( DeviceProperty property, Predicate<DeviceProperty> expression ) {
        TimeoutProvider.AddDependency( property, expression );
    }

    /// <summary>
    ///     Applies a timeout dependency to the timeout the command will listen for. This overrides the
    ///     default behavior of the command
    ///     For instance, a dependency can be take on the Baud Rate property such that when the baud rate
    ///     is raised, the timeout will be a different value when the command is sent.
    /// </summary>
    protected void AddTimeoutDependency<T>( DeviceProperty<T> property, Predicate<T> expression ) {
        TimeoutProvider.AddDependency( property, expression );
    }

    #endregion
}
