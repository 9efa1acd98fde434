using System;

namespace LORRIVEX.Comms.TCPIP
{
    /// <summary>
    /// Thrown by Tcp_XmlServer when received text cannot be read as XML.
    /// </summary>
    public class TcpXmlServerException : Exception
    {
        public TcpXmlServerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
