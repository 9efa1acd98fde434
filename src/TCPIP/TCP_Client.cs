using System;
using System.Net.Sockets;

using LORRIVEX.Logging;

namespace LORRIVEX.Comms.TCPIP
{
    /// <summary>
    /// One accepted TCP connection. Reads the socket without blocking, keeps what arrives in
    /// InBuffer and raises DataReceived for each read.
    /// </summary>
    public class TCP_Client : TCP_BaseClient
    {
        private byte[] _receiveBuffer = new byte[4096];
        private bool _closed = false;

        public TCP_Client(TcpClient tcpClient)
        {
            TCPClient = tcpClient;
        }

        /// <summary>
        /// Raised when the connection is closed, from either side.
        /// </summary>
        public event DisconnectedEventHandler Disconnected;

        /// <summary>
        /// Raised, before Disconnected, when the far end closes its side or the link drops.
        /// </summary>
        public event DisconnectedEventHandler ForciblyDisconnected;

        public bool IsOpen
        {
            get { return !_closed && TCPClient.Client != null && TCPClient.Client.Connected; }
        }

        public void BeginReceive()
        {
            TCPClient.GetStream().BeginRead(_receiveBuffer, 0, _receiveBuffer.Length, new AsyncCallback(ReceiveCallback), null);
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                int count = TCPClient.GetStream().EndRead(ar);
                if (count > 0)
                {
                    lock (ThreadLock)
                    {
                        InBuffer.AddRange(new ArraySegment<byte>(_receiveBuffer, 0, count));
                    }
                    OnDataReceived();
                    BeginReceive();
                    return;
                }
            }
            catch (Exception ex)
            {
                if (!_closed)
                    ApplicationLogger.LogError("Receive failed", ex);
            }

            // A read of nothing or a failed read: the far end closed its side or the link dropped.
            if (!_closed)
            {
                if (ForciblyDisconnected != null)
                    ForciblyDisconnected(this, EventArgs.Empty);
                Close();
            }
        }

        /// <summary>
        /// Closes the socket and raises Disconnected; a second call does nothing.
        /// </summary>
        public void Close()
        {
            lock (ThreadLock)
            {
                if (_closed)
                    return;
                _closed = true;
            }
            TCPClient.Close();
            if (Disconnected != null)
                Disconnected(this, EventArgs.Empty);
        }
    }
}
