using System;

namespace LORRIVEX.Comms
{
    /// <summary>
    /// Raised when a channel asks to connect; a handler may set accept.
    /// </summary>
    public delegate void ConnectEventHandler(object sender, object client, ref bool accept);
    /// <summary>
    /// Raised once a channel is connected.
    /// </summary>
    public delegate void ConnectedEventHandler(object sender);
    /// <summary>
    /// Raised when a channel is closed or dropped.
    /// </summary>
    public delegate void DisconnectedEventHandler(object sender, EventArgs e);
    /// <summary>
    /// Raised when data has arrived; the handler reads it from the sender.
    /// </summary>
    public delegate void DataReceivedEventHandler(object sender);
    /// <summary>
    /// Raised when a communication error occurs.
    /// </summary>
    public delegate void ErrorEventHandler(object sender, CommunicationError error);
}
