namespace LORRIVEX.Comms.Locker
{
    /// <summary>
    /// Unsigned and counted in milliseconds, so a negative timeout cannot be set here, unlike the
    /// int timeouts on ICommunication.
    /// </summary>
    public interface ICommandTimeout
    {
        /// <summary>
        /// Gets or sets the command timeout in ms
        /// </summary>
        uint CommandTimeout { get; set; }
    }
}
