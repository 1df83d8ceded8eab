/*
 * Forwards every IVCGActuatorCommands member to ActuatorImplementation, the wrapped command.
 * Subclasses override the virtual members to change selected behaviour while the rest passes
 * through. Equality, unlike the other members, is computed by the wrapper itself from CommandKey
 * and runtime type, so the wrapper and the command it wraps never compare equal unless their types
 * match.
 */
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG
{
    public abstract class VCGActuatorCommandsWrapper<T> : ActuatorPropertiesWrapper<T>, IVCGActuatorCommands
        where T : IVCGActuatorCommands
    {
        public virtual TimeoutProvider TimeoutProvider => ActuatorImplementation.TimeoutProvider;

        public virtual int? CyclicalSendInterval => ActuatorImplementation.CyclicalSendInterval;

        public virtual IVCGCommunication Device => ActuatorImplementation.Device;

        public virtual byte ReceiverNodeId => ActuatorImplementation.ReceiverNodeId;

        public virtual CanData? SendData => ActuatorImplementation.SendData;

        public virtual bool IsHandler => ActuatorImplementation.IsHandler;

        public virtual int? Timeout
        {
            get => ActuatorImplementation.Timeout;
            set => ActuatorImplementation.Timeout = value;
        }

        /// <summary>
        /// Handlers are attached to the wrapped command's event; the wrapper keeps no handler list
        /// of its own.
        /// </summary>
        public virtual event EventHandler<ErrorEventArgs>? PreviewCommandFailed
        {
            add => ActuatorImplementation.PreviewCommandFailed += value;
            remove => ActuatorImplementation.PreviewCommandFailed -= value;
        }

        public virtual int CommandKey => ActuatorImplementation.CommandKey;

        public virtual bool IsPending => ActuatorImplementation.IsPending;

        public virtual Exception? Exception => ActuatorImplementation.Exception;

        public virtual bool FailSilently
        {
            get => ActuatorImplementation.FailSilently;
            set => ActuatorImplementation.FailSilently = value;
        }

        /// <summary>
        /// A write goes straight to the wrapped command, so it changes that command's retry
        /// behaviour for every caller.
        /// </summary>
        public virtual bool? OverrideCanRetry
        {
            get => ActuatorImplementation.OverrideCanRetry;
            set => ActuatorImplementation.OverrideCanRetry = value;
        }

        public virtual TimeSpan LastSendElapsed => ActuatorImplementation.LastSendElapsed;

        public virtual string? PendingCommandName => ActuatorImplementation.PendingCommandName;

        public virtual Task Send()
        {
            return ActuatorImplementation.Send();
        }

        public virtual Task Send(bool isRetry)
        {
            return ActuatorImplementation.Send(isRetry);
        }

        public virtual ValueTask CompleteCommand(bool completedSynchronously = false)
        {
            return ActuatorImplementation.CompleteCommand(completedSynchronously);
        }

        public virtual ValueTask FailCommand(Exception ex, bool synchronous = false)
        {
            return ActuatorImplementation.FailCommand(ex, synchronous);
        }

        public virtual ValueTask ProcessReply(CanDataReceivedEventArgs args)
        {
            return ActuatorImplementation.ProcessReply(args);
        }

        public virtual void Reset()
        {
            ActuatorImplementation.Reset();
        }

        /// <summary>
        /// Two commands are equal only when both the key and the exact runtime type match. For
        /// example, two wrapper subclasses sharing key 5 are unequal.
        /// </summary>
        public virtual bool Equals(IVCGCommand? other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return CommandKey == other.CommandKey && GetType() == other.GetType();
        }

        /// <summary>
        /// The exact-type check comes first, so the IVCGCommand overload only ever sees an object
        /// of this wrapper's own type.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((IVCGCommand)obj);
        }

        /// <summary>
        /// Consistent with Equals, since equal objects share a CommandKey; objects of different
        /// types with the same key share a hash but stay unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return CommandKey;
        }

        /// <summary>
        /// Disposing the wrapper disposes the wrapped command, so the two cannot be disposed
        /// separately.
        /// </summary>
        public virtual void Dispose()
        {
            ActuatorImplementation.Dispose();
        }

        /// <summary>
        /// Unlike the other members, this event is not virtual, so subclasses cannot intercept its
        /// subscriptions.
        /// </summary>
        public event EventHandler<AsyncEventArgs>? IsConnectedChanged
        {
            add => ActuatorImplementation.IsConnectedChanged += value;
            remove => ActuatorImplementation.IsConnectedChanged -= value;
        }

        public virtual bool IsConnected => ActuatorImplementation.IsConnected;

        public virtual Task InvalidateConnected(bool isConnected)
        {
            return ActuatorImplementation.InvalidateConnected(isConnected);
        }

        public virtual Task Initialize()
        {
            return ActuatorImplementation.Initialize();
        }
    }
}
