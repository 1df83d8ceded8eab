namespace ELBELIA.Plugins.Listeners
{
    /// <summary>
    /// A basic device connection listener with UI control methods.
    /// </summary>
    public interface IDeviceConnectionListenerControl : IDeviceConnectionListener
    {
        /// <summary>
        /// Lets UI code mark the device busy or idle.
        /// </summary>
        void SetBusy(bool busy);
    }
}
