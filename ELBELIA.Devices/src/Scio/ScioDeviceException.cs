/*
 * Defines the SCiO exception hierarchy: a base ScioDeviceException with the three standard
 * constructors, plus subclasses that carry the failure's context, namely the connect reply, the
 * scan reply or the license expiration date. Catching ScioDeviceException therefore catches every
 * type here. ScioApiClient throws the base type and the license type.
 */
using System;

namespace ELBELIA.Devices.Scio
{
    public class ScioDeviceException : Exception
    {
        public ScioDeviceException()
        {
        }

        public ScioDeviceException(string message)
            : base(message)
        {
        }

        public ScioDeviceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ScioConnectedDeviceException : ScioDeviceException
    {
        /// <summary>
        /// Chains to the three-argument constructor with a null inner exception.
        /// </summary>
        public ScioConnectedDeviceException(string message, Api.ConnectResponse response)
            : this(message, null, response)
        {
        }

        public ScioConnectedDeviceException(string message, Exception innerException, Api.ConnectResponse response)
            : base(message, innerException)
        {
            this.Response = response;
        }

        /// <summary>
        /// Stored as given; the constructors do not check it for null.
        /// </summary>
        public Api.ConnectResponse Response { get; }
    }

    public class ScioScanResultException : ScioDeviceException
    {
        public ScioScanResultException(string message, Api.ScanResponse response)
            : base(message)
        {
            Response = response;
        }

        public Api.ScanResponse Response { get; }
    }

    public class ScioLicenseExpiredException : ScioDeviceException
    {
        /// <summary>
        /// Leaves the base Exception's default message.
        /// </summary>
        public ScioLicenseExpiredException(DateTime expirationDate)
        {
            ExpirationDate = expirationDate;
        }

        public ScioLicenseExpiredException(string message, DateTime expirationDate)
            : base(message)
        {
            ExpirationDate = expirationDate;
        }

        public ScioLicenseExpiredException(string message, Exception innerException, DateTime expirationDate)
           : base(message, innerException)
        {
            ExpirationDate = expirationDate;
        }

        public DateTime ExpirationDate { get; }
    }
}
