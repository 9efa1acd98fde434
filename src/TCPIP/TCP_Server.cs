/*
 * Listens for TCP connections on one port, on all local addresses, through an asynchronous accept
 * that each callback re-arms. Each socket is wrapped in a TCP_Client with the server's encoding
 * and offered to Connect handlers. An accepted client is added to a list guarded by
 * _threadSemaphore, and its data, disconnect and forcible disconnect events are re-raised as
 * server events; a rejected client is sent a marker and closed. Open must be called before
 * anything is accepted, and Close closes every client before stopping the listener.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using LORRIVEX.Logging;
using System.Net;

namespace LORRIVEX.Comms.TCPIP
{
	/// <summary>
	/// TCP Server deals with TCP Clients
	/// </summary>
	public class TCP_Server
	{

        #region Public Properties

        public EncodingFormat EncodingFormat
        {
            get { return _encodingFormat; }
            set { _encodingFormat = value; }
        }

        /// <summary>
        /// A copy of the list, taken under its lock; the list itself is changed on accept and
        /// disconnect callbacks.
        /// </summary>
        public List<TCP_Client> Clients
        {
            get { lock (_threadSemaphore) return new List<TCP_Client>(_tcpClients); }
        }

        public int Port
        {
            get { return _portNumber; }
        }

        #endregion Public Properties

        #region Events

        /// <summary>
        /// A Connect handler decides acceptance through its ref argument. With no handler, or when
        /// a handler throws, the client is accepted.
        /// </summary>
        public event ConnectEventHandler Connect;
		public event ConnectedEventHandler Connected;
        public event AfterConnectedEventHandler AfterConnected;
        public event DataReceivedEventHandler Receive;
		public event DisconnectedEventHandler ClientDisconneted;
        public event DisconnectedEventHandler ClientForciblyDisconneted;

        #endregion Events

        #region Private Fields

        private int _portNumber = 0;
        private TcpListener _tcpServer;
        private List<TCP_Client> _tcpClients;
        /// <summary>
        /// Guards only _tcpClients, which the accept and disconnect callbacks change on other
        /// threads.
        /// </summary>
        private object _threadSemaphore = new object();
        /// <summary>
        /// Copied to each client as it is accepted, so a change affects only clients accepted
        /// afterwards.
        /// </summary>
        private EncodingFormat _encodingFormat = EncodingFormat.Unicode;

        #endregion Private Fields

        #region Constructors

        public TCP_Server(int portNumber)
		{
			_portNumber = portNumber;
			_tcpClients = new List<TCP_Client>();
			// The listener is created here but starts listening only in Open.
			_tcpServer = new TcpListener(IPAddress.Any, _portNumber);
			// Linger is turned off, so the ten seconds given are not used and closing the listener
			// socket does not wait for unsent data.
			LingerOption myLinger = new LingerOption(false, 10);
			_tcpServer.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, myLinger);

		}

		#endregion

		#region Private Methods

		private void CleanUpClients()
		{
			int i = 0;
			try
			{
				lock (_threadSemaphore)
				{
					// Walks backwards so RemoveAt does not shift entries not yet visited. Example:
					// for [a, b, c] with b not open, i runs 2, 1, 0 and only b is removed. Any
					// exception is swallowed, leaving the list as it stands.
					for (i = _tcpClients.Count - 1; i > -1; i--)
					{
						if (_tcpClients[i] == null || !_tcpClients[i].IsOpen)
                            _tcpClients.RemoveAt(i);
					}
				}
			}
			catch(Exception)
			{}
		}

		private void tcpServerClient_Receive(object sender)
		{
			OnReceive(sender);
		}

		private void Client_Disconnect(object client, EventArgs eventArgs)
		{
			// Pruning first means ClientDisconneted handlers see a list without this client
			// whenever it reports not open.
			CleanUpClients();
            OnClientDisconnected((TCP_Client)client);
		}

        private void Client_ForciblyDisconnect(object client, EventArgs eventArgs)
        {
            // Does not prune the list; the client stays until the next disconnect or accept runs
            // CleanUpClients.
            OnClientForciblyDisconnected((TCP_Client)client);
        }

		private void OnConnect(TCP_Client sender, ref bool accept)
		{
			try
			{
				if (Connect != null)
				{
					Connect(sender,ref accept);
				}
				else 
					accept = true;
			}
			catch
			{
				accept = true;
			}
		}

		private void OnConnected(TCP_Client client)
		{
			// Handler exceptions are swallowed here, as in OnAfterConnected and OnReceive, so they
			// do not stop the accept callback or the client that raised the event.
			try
			{
				if (Connected != null)
				{
					Connected(client);
				}
			}
			catch
			{
			}
		}

        private void OnAfterConnected(TCP_Client client)
        {
            try
            {
                if (AfterConnected != null)
                {
                    AfterConnected(client);
                }
            }
            catch
            {
            }
        }

        private void OnReceive(object sender)
		{
			try
			{
				if (Receive != null)
				{
					Receive(sender);
				}
			}
			catch
			{
			}
		}

		private void OnClientDisconnected(TCP_Client client)
		{
			// Unlike the methods above, handler exceptions here are not caught and pass back to
			// the client that raised Disconnected.
			if(ClientDisconneted != null)
				ClientDisconneted(client,EventArgs.Empty);
		}

        private void OnClientForciblyDisconnected(TCP_Client client)
        {
            if (ClientForciblyDisconneted != null)
                ClientForciblyDisconneted(client, EventArgs.Empty);
        }


        #endregion

        #region callback Function

        /// <summary>
        /// Runs once per accepted socket; the finally block re-arms the accept so one failing
        /// client or failed accept does not stop the server listening. Once the listener is
        /// stopped, the re-arm throws and is logged.
        /// </summary>
        private void TcpClientConnectCallback(IAsyncResult ar)
        {
            try
            {
                try
                {
                    TcpClient newClient = _tcpServer.EndAcceptTcpClient(ar);
                    // Starts false, so a Connect handler that leaves it untouched rejects the
                    // client.
                    bool accept = false;
                    TCP_Client tcpServerClient = new TCP_Client(newClient);
                    tcpServerClient.EncodingFormat = _encodingFormat;

                    OnConnect(tcpServerClient, ref accept);


                    if (accept)
                    {
                        // Closed clients are pruned before the new one is added.
                        this.CleanUpClients();
                        lock (_threadSemaphore)
                            _tcpClients.Add(tcpServerClient);
                        tcpServerClient.DataReceived += new DataReceivedEventHandler(tcpServerClient_Receive);
                        tcpServerClient.Disconnected += new DisconnectedEventHandler(Client_Disconnect);
                        tcpServerClient.ForciblyDisconnected += new DisconnectedEventHandler(Client_ForciblyDisconnect);
                        // Handlers are attached and Connected is raised before BeginReceive, so
                        // Connected handlers finish before receiving starts. AfterConnected runs
                        // once receiving has started.
                        OnConnected(tcpServerClient);
                        tcpServerClient.BeginReceive();
                        OnAfterConnected(tcpServerClient);
                    }
                    else
                    {
                        // The rejected client is sent this marker, and the 250 ms pause gives the
                        // write time to go out before the socket is closed, as it is when the
                        // write fails.
                        try
                        {
                            tcpServerClient.Write("-NOTALLOWED>");
                            System.Threading.Thread.Sleep(250);
                        }
                        finally
                        {
                            tcpServerClient.Close();
                        }
                    }
                }
                finally
                {
                    _tcpServer.BeginAcceptTcpClient(new AsyncCallback(TcpClientConnectCallback), null);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("Exception in TcpClientConnectCallback", ex);
            }
        }

        #endregion

        #region Public Methods

        public void Open()
        {
            // Start must come before the first BeginAcceptTcpClient; after that, each accept
            // callback arms the next one.
            _tcpServer.Start();
            _tcpServer.BeginAcceptTcpClient(new AsyncCallback(TcpClientConnectCallback), null);
        }

        /// <summary>
        /// Clients are closed first and the list cleared, then the listener is stopped. A closing
        /// client prunes the list through its Disconnected event, so a copy is walked.
        /// </summary>
        public void Close()
        {
            foreach (TCP_Client client in Clients)
            {
                client.Close();
            }
            
            lock (_threadSemaphore)
                _tcpClients.Clear();
            
            if(_tcpServer != null)
                _tcpServer.Stop();
        }
        #endregion
    }
}
