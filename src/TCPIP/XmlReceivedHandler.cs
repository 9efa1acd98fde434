/*
 * Defines the callback signature for passing a sender and an XmlDocument to subscribers.
 */
using System.Xml;

namespace LORRIVEX.Comms.TCPIP
{
	public delegate void XmlReceivedHandler(object Sender, XmlDocument xmlDocument);
}
