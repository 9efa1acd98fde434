using System;
using System.Collections.Generic;
using System.Xml;

namespace LORRIVEX.Comms.TCPIP
{
	/// <summary>
	/// Xml server handles all interaction with all it's connected
	/// Xml clients
	/// </summary>
	public class Tcp_XmlServer
	{
		#region Private Variables

		TCP_Server _server;

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor requires the port number on which it will be listening
		/// for the client connections
		/// </summary>
		/// <param name="Port"></param>
		public Tcp_XmlServer(int Port)
		{
			_server = new TCP_Server(Port);
			_server.Receive+=new DataReceivedEventHandler(server_Receive);
			_server.Connect += new ConnectEventHandler(server_Connect);
			_server.Connected += new ConnectedEventHandler(server_Connected);
			_server.ClientDisconneted+=new DisconnectedEventHandler(server_ClientDisconneted);
		}
		#endregion

		#region Events

		public event DisconnectedEventHandler Disconnected;
		public event XmlReceivedHandler XmlReceive;
		public event ConnectEventHandler Connect;
		public event ConnectedEventHandler Connected;

		#endregion

		#region Public properties

		public List<TCP_Client>  Clients
		{
			get { return _server.Clients; }
		}

		#endregion

		#region Private Event Callbacks

		private void server_ClientDisconneted(object Sender, EventArgs Args)
		{
			if(Disconnected != null)
				Disconnected(Sender, Args);
		}

		private void server_Connected(TCP_Client client)
		{
			if(Connected != null)
				Connected(client);
		}

		private void server_Connect(TCP_Client client, ref bool accept)
		{
			if(Connect != null)
				Connect(client, ref accept);
			else
				accept = true;
		}

		/// <summary>
		/// Each Receive reads the buffered text and raises XmlReceive for every complete element in
		/// it, in order; a malformed one is dropped. Only the text that was used is taken out of the
		/// client's buffer, so an element split across reads is completed by a later one.
		/// </summary>
		private void server_Receive(object Sender)
		{
			TCP_Client client = (TCP_Client)Sender;
			string receivedString = client.GetInBufferAsString();
			int receivedLength = receivedString.Length;

			try
			{
				while (true)
				{
					XmlDocument TempXml;
					try
					{
						TempXml = GetXmlText(ref receivedString, FindRootNode(receivedString));
					}
					catch (TcpXmlServerException)
					{
						// The malformed element is already cut from receivedString.
						continue;
					}
					if (TempXml == null)
						break;
					// A Xml text was found and was successfully read in as a xml document
					OnXmlReceive(Sender, TempXml);
				}
			}
			finally
			{
				client.DeleteInBufferDataAsString(receivedLength - receivedString.Length);
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Returns the element name between the first '&lt;' that opens no declaration
		/// ("&lt;?...?&gt;") and the next '&gt;', or "" when either is missing, cut at the first white
		/// space so that attributes are left out. Example:
		/// "xx&lt;?xml version='1.0'?&gt;&lt;Msg a='1'&gt;..." gives "Msg".
		/// </summary>
		private string FindRootNode(string s)
		{
			// Default to no root node (?)
			int firstLessThanCharLocation = -1;
			int firstGreaterThanCharLocation = -1;
			string rootNode = "";

			// find the first occurance of '<'
			firstLessThanCharLocation = s.IndexOf('<');
			// skip a declaration such as "<?xml version='1.0'?>"
			while (firstLessThanCharLocation >= 0 && firstLessThanCharLocation + 1 < s.Length && s[firstLessThanCharLocation + 1] == '?')
				firstLessThanCharLocation = s.IndexOf('<', firstLessThanCharLocation + 1);

			if (firstLessThanCharLocation >= 0)
			{
				// found a '<'
				firstGreaterThanCharLocation = s.IndexOf('>', firstLessThanCharLocation);

				if (firstGreaterThanCharLocation >= 0)
				{
					if (firstLessThanCharLocation < firstGreaterThanCharLocation)
					{
						// extract the root node token
						rootNode = s.Substring(firstLessThanCharLocation + 1, firstGreaterThanCharLocation - firstLessThanCharLocation - 1);
						rootNode = rootNode.Split(' ', '\t', '\r', '\n')[0];
					}
				}
			}
			return rootNode;
		}

		/// <summary>
		/// Finds the start tag "&lt;root" and the first "&lt;/root&gt;" after it, parses that span, and
		/// removes everything up to the end of the closing tag from s. Returns null when either tag
		/// is absent.
		/// </summary>
		private XmlDocument GetXmlText(ref string s, string rootNode)
		{
			int startLoc, endLoc;
			XmlDocument XmlText = null;
			
			// default start and end tags to no tags
			startLoc = -1;
			endLoc = -1;
			try
			{
				// find the start tag
				startLoc = s.IndexOf("<" + rootNode);

				if (startLoc >= 0)
				{
					// find the closing end tag
					endLoc = s.IndexOf("</" + rootNode + ">", startLoc);


					if (endLoc >= 0)
					{
						// found the end, so set the endLoc to the end of the tag
						endLoc = endLoc + rootNode.Length + 3;

						// extract the xml text from the received string 
						string xmlStr = s.Substring(startLoc, endLoc - startLoc);

						// remove everthing up to the end of this frame
						s = s.Remove(0, endLoc);
						XmlText = new XmlDocument();
						// No resolver, so DTDs and external entities in the received text are not
						// fetched.
						XmlText.XmlResolver = null;
						XmlText.LoadXml(xmlStr);
					}
				}
			}
			catch(Exception exception)
			{
				this.OnException(exception, 0);
			}
			return XmlText;
		}

		/// <summary>
		/// XmlException is wrapped in TcpXmlServerException and other exceptions are rethrown, so a
		/// malformed message throws out of the Receive handler; TCP_Server then swallows it in
		/// OnReceive.
		/// </summary>
		private void OnException(Exception exception, int info)
		{
			if(exception is XmlException)
			{
                throw(new TcpXmlServerException("Exception in Xml Handling", exception));
			}
			else if(exception != null)
				throw(exception);	
		}

		private void OnXmlReceive(object Sender, XmlDocument xmlDocument)
		{
			if (XmlReceive != null)
				XmlReceive(Sender, xmlDocument);
		}
		#endregion


		#region Public methods

		/// <summary>
		/// Starts off the server listener thread
		/// </summary>
		public void Open()
		{
			_server.Open();
			// Set after Open, so it only governs clients accepted from then on.
			_server.EncodingFormat = EncodingFormat.Unicode;
		}

		/// <summary>
		/// Stops the server listener thread
		/// </summary>
		public void Close()
		{
			_server.Close();
		}


		/// <summary>
		/// Returns an instance of a connected client
		/// for the given ClientId
		/// </summary>
		/// <param name="ClientId"></param>
		/// <returns></returns>
		public TCP_Client GetClient(int ClientId)
		{
			TCP_Client client = null;
			foreach (TCP_Client cli in _server.Clients)
			{
				if(cli.Tag == ClientId)
				{
					client = cli;
					break;
				}
			}
			return client;
		}

		#endregion
	}
}
