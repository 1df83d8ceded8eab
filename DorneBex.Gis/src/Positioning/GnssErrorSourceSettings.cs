using System;

namespace DorneBex.Gis.Positioning
{
    /// <summary>
    /// Stores the variables which make up the UERE.
    /// </summary>
    [Serializable]
    public class GnssErrorSourceSettings : IEquatable<GnssErrorSourceSettings>
    {
        /// <summary>
        /// Gets or sets the contribution due to ephemeris data prediction errors.
        /// </summary>
        public double EphemerisErrors
        {
            get => _ephemerisErrors;
            set
            {
                _ephemerisErrors = value;
                // Each setter recomputes UERE right away, so UERE always reflects the current six
                // components and no separate update call exists.
                CalculateError();
            }
        }

        /// <summary>
        /// Gets or sets the contribution of the distorted ionosphere bending the GPS signal.
        /// </summary>
        public double IonosphericEffect
        {
            get => _ionosphericEffect;
            set
            {
                _ionosphericEffect = value;
                CalculateError();
            }
        }

        /// <summary>
        /// Gets or sets the contribution of secondary reflections of signals from the antenna's surrounding environment.
        /// </summary>
        public double MultipathDistortion
        {
            get => _multipathDistortion;
            set
            {
                _multipathDistortion = value;
                CalculateError();
            }
        }

        /// <summary>
        /// Gets or sets the inaccuracy of the receiver's measurement of the arrival time of the signal due to noise ( thermal, crosstalk, interchannel biases, etc. ).
        /// </summary>
        public double ReceiverNoise
        {
            get => _receiverNoise;
            set
            {
                _receiverNoise = value;
                CalculateError();
            }
        }

        /// <summary>
        /// Gets or sets the contribution of time synchronization errors between the satellite's atomic clocks and GPS time.
        /// </summary>
        public double SatelliteClockErrors
        {
            get => _satelliteClockErrors;
            set
            {
                _satelliteClockErrors = value;
                CalculateError();
            }
        }

        /// <summary>
        /// Gets or sets the contribution of the distorted troposphere bending the GPS signal.
        /// </summary>
        /// <value>The troposphere effects.</value>
        public double TroposphericEffects
        {
            get => _troposphericEffects;
            set
            {
                _troposphericEffects = value;
                CalculateError();
            }
        }

        /// <summary>
        /// Gets the magnitude of the user equivalent range error.
        /// </summary>
        /// <value>The UERE.</value>
        public double UERE { get; private set; }

        /// <summary>
        /// Checks the properties of this object for equality with other properties in the object.
        /// </summary>
        /// <param name="other">Object to be checked for equality with this object.</param>
        /// <returns>TRUE if equal, otherwise FALSE.</returns>
        public bool Equals(GnssErrorSourceSettings other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // UERE is derived from the other six fields, so comparing it adds nothing; it can
            // still be kept as long as it always tracks them.
            return _ephemerisErrors.Equals(other._ephemerisErrors) &&
                UERE.Equals(other.UERE) &&
                _ionosphericEffect.Equals(other._ionosphericEffect) &&
                _multipathDistortion.Equals(other._multipathDistortion) &&
                _receiverNoise.Equals(other._receiverNoise) &&
                _satelliteClockErrors.Equals(other._satelliteClockErrors) &&
                _troposphericEffects.Equals(other._troposphericEffects);
        }

        /// <summary>
        /// Determines if two GnssErrorSourceSettings are equal.
        /// </summary>
        /// <param name="left">GnssErrorSourceSettings object to be compared on the left side of the == sign.</param>
        /// <param name="right">GnssErrorSourceSettings object to be compared on the right side of the == sign.</param>
        /// <returns>True if equivalent, otherwise false.</returns>
        public static bool operator ==(GnssErrorSourceSettings left, GnssErrorSourceSettings right) => Equals(left, right);

        /// <summary>
        /// Determines if two GnssErrorSourceSettings are not equal.
        /// </summary>
        /// <param name="left">GnssErrorSourceSettings object to be compared on the left side of the != sign.</param>
        /// <param name="right">GnssErrorSourceSettings object to be compared on the right side of the != sign.</param>
        /// <returns>True if not equivalent, otherwise false.</returns>
        public static bool operator !=(GnssErrorSourceSettings left, GnssErrorSourceSettings right) => !Equals(left, right);

        /// <summary>
        /// Checks detailed properties of this class for equality with another object.
        /// </summary>
        /// <param name="obj">Object to be checked for equality with this object.</param>
        /// <returns>TRUE if equal, otherwise FALSE.</returns>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type match stops a derived instance from comparing equal to a base
            // instance, which keeps equality symmetric.
            return obj.GetType() == GetType() && Equals((GnssErrorSourceSettings)obj);
        }

        /// <summary>
        /// Return the hash code of this object.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            // Multiplying by 397 can overflow; unchecked lets it wrap around instead of throwing
            // when the project turns on overflow checks.
            unchecked
            {
                // Fields that can change go into the hash, so an instance whose values change
                // after it is stored in a hash set or dictionary can no longer be found.
                var hashCode = _ephemerisErrors.GetHashCode();
                hashCode = (hashCode * 397) ^ UERE.GetHashCode();
                hashCode = (hashCode * 397) ^ _ionosphericEffect.GetHashCode();
                hashCode = (hashCode * 397) ^ _multipathDistortion.GetHashCode();
                hashCode = (hashCode * 397) ^ _receiverNoise.GetHashCode();
                hashCode = (hashCode * 397) ^ _satelliteClockErrors.GetHashCode();
                hashCode = (hashCode * 397) ^ _troposphericEffects.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Calculates the value of the UERE.
        /// </summary>
        private void CalculateError()
        {
            // The components are treated as independent and combined as a root sum of squares. For
            // example, 3 and 4 with the rest at 0 give a UERE of 5. Signs are lost when squaring,
            // so -3 counts the same as 3.
            var value = Math.Pow(_ionosphericEffect, 2);
            value += Math.Pow(_troposphericEffects, 2);
            value += Math.Pow(_ephemerisErrors, 2);
            value += Math.Pow(_satelliteClockErrors, 2);
            value += Math.Pow(_multipathDistortion, 2);
            value += Math.Pow(_receiverNoise, 2);

            // A NaN component makes UERE NaN, and an infinite component makes it infinite.
            UERE = Math.Sqrt(value);
        }

        /// <summary>
        /// Field backing the EphemerisErrors property.
        /// </summary>
        private double _ephemerisErrors;

        /// <summary>
        /// Field backing the IonosphericEffect property.
        /// </summary>
        private double _ionosphericEffect;

        /// <summary>
        /// Field backing the MultipathDistortion property.
        /// </summary>
        private double _multipathDistortion;

        /// <summary>
        /// Field backing the ReceiverNoise property.
        /// </summary>
        private double _receiverNoise;

        /// <summary>
        /// Field backing the SatelliteClockErrors property.
        /// </summary>
        private double _satelliteClockErrors;

        /// <summary>
        /// Field backing the TroposphericEffects property.
        /// </summary>
        private double _troposphericEffects;
    }
}
