/*
 * Forwards every IVCGActuator member to the protected ActuatorImplementation field, which
 * subclasses must assign before any member is used, since nothing here sets it. Most members are
 * virtual so a subclass can replace selected behaviour. CyclePending and the two explicit State
 * implementations are not virtual. Reads, calls, setters and event subscriptions all act directly
 * on the wrapped actuator, and the wrapper stores no state of its own.
 */
using ELBELIA.Devices.Actuators;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG
{
    public abstract class VCGActuatorWrapper<T> : IVCGActuator
        where T : IVCGActuator
    {
        /// <summary>
        /// Not readonly, so a subclass may replace the wrapped actuator at any time; later calls
        /// then go to the new instance.
        /// </summary>
        protected T ActuatorImplementation;

        /// <summary>
        /// Subscriptions land on the wrapped actuator's event, so they are not moved if
        /// ActuatorImplementation is later replaced.
        /// </summary>
        public virtual event EventHandler<ActuatorStateChangedEventArgs>? StateChanged
        {
            add => ActuatorImplementation.StateChanged += value;
            remove => ActuatorImplementation.StateChanged -= value;
        }

        public virtual IReadOnlyList<string> Categories => ActuatorImplementation.Categories;

        public virtual bool ClosePending => ActuatorImplementation.ClosePending;

        public virtual string CloseVerb => ActuatorImplementation.CloseVerb;

        public virtual bool IsClosed => ActuatorImplementation.IsClosed;

        public virtual bool IsOpen => ActuatorImplementation.IsOpen;

        public virtual string Name => ActuatorImplementation.Name;

        public virtual bool OpenPending => ActuatorImplementation.OpenPending;

        public virtual string OpenVerb => ActuatorImplementation.OpenVerb;

        /// <summary>
        /// Explicit implementation, so VCGActuatorState is reachable only through an IVCGActuator
        /// reference.
        /// </summary>
        VCGActuatorState IVCGActuator.State => ActuatorImplementation.State;

        public virtual string DisplayName => ActuatorImplementation.DisplayName;

        /// <summary>
        /// Not virtual, so subclasses cannot change it.
        /// </summary>
        public bool CyclePending => ActuatorImplementation.CyclePending;

        public virtual Task Open()
        {
            return ActuatorImplementation.Open();
        }

        public virtual Task Close()
        {
            return ActuatorImplementation.Close();
        }

        public virtual Task Cycle()
        {
            return ActuatorImplementation.Cycle();
        }

        public virtual ActuatorType ActuatorType => ActuatorImplementation.ActuatorType;

        public virtual int Order => ActuatorImplementation.Order;

        public virtual ActuatorRole Role => ActuatorImplementation.Role;

        /// <summary>
        /// The cast chooses the IActuator State returning ActuatorState; without it,
        /// ActuatorImplementation.State resolves to the VCGActuatorState property used above.
        /// </summary>
        ActuatorState IActuator.State => ((IActuator)ActuatorImplementation).State;

        public virtual void ResetPending()
        {
            ActuatorImplementation.ResetPending();
        }

        public virtual int ModuleNumber => ActuatorImplementation.ModuleNumber;

        public virtual int AbsoluteActuatorNumber => ActuatorImplementation.AbsoluteActuatorNumber;

        /// <summary>
        /// The setter writes through, changing the wrapped actuator for every holder of it.
        /// </summary>
        public virtual bool IsUnipolar
        {
            get => ActuatorImplementation.IsUnipolar;
            set => ActuatorImplementation.IsUnipolar = value;
        }

        public virtual bool CloseLimitSwitchActive => ActuatorImplementation.CloseLimitSwitchActive;

        public virtual int CloseTransitionTime => ActuatorImplementation.CloseTransitionTime;

        public virtual bool LimitSwitchOnClose => ActuatorImplementation.LimitSwitchOnClose;

        public virtual bool LimitSwitchOnOpen => ActuatorImplementation.LimitSwitchOnOpen;

        public virtual bool OpenLimitSwitchActive => ActuatorImplementation.OpenLimitSwitchActive;

        public virtual int OpenTransitionTime => ActuatorImplementation.OpenTransitionTime;

        public virtual int RelativeModuleActuatorNumber => ActuatorImplementation.RelativeModuleActuatorNumber;

        public virtual int CycleTime => ActuatorImplementation.CycleTime;

        public virtual int OpenStateTime => ActuatorImplementation.OpenStateTime;

        public virtual event EventHandler? CloseLimitSwitchChanged
        {
            add => ActuatorImplementation.CloseLimitSwitchChanged += value;
            remove => ActuatorImplementation.CloseLimitSwitchChanged -= value;
        }

        public virtual event EventHandler? OpenLimitSwitchChanged
        {
            add => ActuatorImplementation.OpenLimitSwitchChanged += value;
            remove => ActuatorImplementation.OpenLimitSwitchChanged -= value;
        }

        /// <summary>
        /// Arguments pass through unchanged; their meaning and units are set by the wrapped
        /// actuator.
        /// </summary>
        public virtual Task Pulse(int drive, int end, int transitionTime)
        {
            return ActuatorImplementation.Pulse(drive, end, transitionTime);
        }

        public virtual event EventHandler<LimitSwitchTimedOutEventArgs>? LimitSwitchTimedOut
        {
            add => ActuatorImplementation.LimitSwitchTimedOut += value;
            remove => ActuatorImplementation.LimitSwitchTimedOut -= value;
        }
    }
}
