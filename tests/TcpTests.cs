/*
 * Tests TCP_Server and Tcp_XmlServer on loopback, using plain TcpClient peers. Each test takes a
 * free port, opens the server, connects and closes the server at the end. Text is sent as
 * Encoding.Unicode, two bytes per character, except in the UTF-8 test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using LORRIVEX.Comms.TCPIP;
using Xunit;

namespace LORRIVEX.Comms.Tests
{
    public class TcpTests
    {
        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, and the listener stops at once so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static TcpClient Connect(int port)
        {
            var client = new TcpClient("127.0.0.1", port);
            // The 5000 ms ReceiveTimeout makes a blocked read throw instead of hanging the test.
            client.ReceiveTimeout = 5000;
            return client;
        }

        private static string ReadUnicode(TcpClient client, int chars)
        {
            // Reads chars * 2 bytes but stops early on 0, which means the peer has closed, and
            // decodes only what arrived.
            var bytes = new byte[chars * 2];
            int read = 0;
            while (read < bytes.Length)
            {
                int n = client.GetStream().Read(bytes, read, bytes.Length - read);
                if (n == 0)
                    break;
                read += n;
            }
            return Encoding.Unicode.GetString(bytes, 0, read);
        }

        private static void Send(TcpClient client, string text)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public void Server_AcceptsAClient_RaisingConnectedThenAfterConnected()
        {
            int port = FreePort();
            var server = new TCP_Server(port);
            var events = new List<string>();
            server.Connected += c => events.Add("Connected");
            server.AfterConnected += c => events.Add("AfterConnected");
            server.Open();
            using (Connect(port))
            {
                Assert.True(Wait.Until(() => events.Count == 2));
                Assert.Equal(new[] { "Connected", "AfterConnected" }, events);
                Assert.Single(server.Clients);
            }
            server.Close();
        }

        [Fact]
        public void Server_RefusesAClientThatConnectDoesNotAccept()
        {
            int port = FreePort();
            var server = new TCP_Server(port);
            // The refused peer gets "-NOTALLOWED>", 12 characters or 24 bytes, and then a read of
            // 0 because the server closes it. It never appears in Clients.
            server.Connect += (TCP_Client c, ref bool accept) => accept = false;
            server.Open();
            using (var client = Connect(port))
            {
                Assert.Equal("-NOTALLOWED>", ReadUnicode(client, 12));
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                Assert.Empty(server.Clients);
            }
            server.Close();
        }

        [Fact]
        public void Server_RaisesReceive_AndItsHandlerAnswers()
        {
            int port = FreePort();
            var server = new TCP_Server(port);
            TCP_Client served = null;
            server.Receive += sender =>
            {
                var c = (TCP_Client)sender;
                // Receive may be raised with only part of "ping" in the buffer, so the handler
                // waits for the whole word. It clears the buffer before answering, which is why it
                // is empty afterwards.
                if (c.GetInBufferAsString() == "ping")
                {
                    c.ClearInBuffer();
                    served = c;
                    c.Write("pong");
                }
            };
            server.Open();
            using (var client = Connect(port))
            {
                Send(client, "ping");
                Assert.Equal("pong", ReadUnicode(client, 4));
                Assert.Equal("", served.GetInBufferAsString());
            }
            server.Close();
        }

        [Fact]
        public void Client_DeleteInBufferDataAsString_TakesWholeUtf8Characters()
        {
            int port = FreePort();
            var server = new TCP_Server(port) { EncodingFormat = EncodingFormat.UTF8 };
            TCP_Client served = null;
            server.Receive += sender => served = (TCP_Client)sender;
            server.Open();
            using (var client = Connect(port))
            {
                // "äöb" is 5 bytes in UTF-8: 2 + 2 + 1. Deleting two characters removes four bytes
                // and leaves "b".
                client.GetStream().Write(Encoding.UTF8.GetBytes("äöb"), 0, 5);
                Assert.True(Wait.Until(() => served != null && served.GetInBuffer().Length == 5));
                served.DeleteInBufferDataAsString(2);
                Assert.Equal("b", served.GetInBufferAsString());
            }
            server.Close();
        }

        [Fact]
        public void Server_ClientThatClosesItsSide_IsForciblyDisconnectedAndLeavesClients()
        {
            int port = FreePort();
            var server = new TCP_Server(port);
            TCP_Client served = null;
            server.Connected += c => served = c;
            var events = new List<string>();
            server.ClientForciblyDisconneted += (s, e) => events.Add("Forcibly");
            server.ClientDisconneted += (s, e) => events.Add("Disconnected");
            server.Open();
            using (var client = Connect(port))
            {
                Assert.True(Wait.Until(() => server.Clients.Count == 1));
            }
            Assert.True(Wait.Until(() => events.Count == 2));
            Assert.Equal(new[] { "Forcibly", "Disconnected" }, events);
            Assert.Empty(server.Clients);
            Assert.Throws<System.IO.IOException>(() => served.Write("lost"));
            server.Close();
        }

        [Fact]
        public void Server_Close_ClosesEveryClient()
        {
            int port = FreePort();
            var server = new TCP_Server(port);
            server.Open();
            var clients = Enumerable.Range(0, 3).Select(i => Connect(port)).ToList();
            Assert.True(Wait.Until(() => server.Clients.Count == 3));

            // Close shuts every accepted connection, so each peer then reads 0.
            server.Close();

            foreach (var client in clients)
            {
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                client.Close();
            }
        }

        [Fact]
        public void XmlServer_DeliversEveryCompleteDocumentInOrder()
        {
            int port = FreePort();
            var server = new Tcp_XmlServer(port);
            var roots = new List<string>();
            server.XmlReceive += (s, xml) => roots.Add(xml.DocumentElement.Name + ":" + xml.DocumentElement.InnerText);
            server.Open();
            using (var client = Connect(port))
            {
                // Two documents in one send are delivered separately.
                Send(client, "<A>1</A><B>2</B>");
                Assert.True(Wait.Until(() => roots.Count == 2));
                // A document split over two sends with 200 ms between them is held back until its
                // end arrives.
                Send(client, "<Msg id=\"1\">3");
                System.Threading.Thread.Sleep(200);
                Send(client, "</Msg>");
                Assert.True(Wait.Until(() => roots.Count == 3));
                // "<Bad>&</Bad>" is not well-formed and is skipped, while the "<C>" after it is
                // still delivered. An XML declaration before the root is accepted.
                Send(client, "<Bad>&</Bad><C>4</C>");
                Assert.True(Wait.Until(() => roots.Count == 4));
                Send(client, "<?xml version=\"1.0\"?><D>5</D>");
                Assert.True(Wait.Until(() => roots.Count == 5));
            }
            Assert.Equal(new[] { "A:1", "B:2", "Msg:3", "C:4", "D:5" }, roots);
            server.Close();
        }

        [Fact]
        public void XmlServer_GetClient_FindsTheTaggedClient_AndDisconnectedIsRaised()
        {
            int port = FreePort();
            var server = new Tcp_XmlServer(port);
            bool left = false;
            // The Connected handler tags the client 42. GetClient finds it by that Tag and returns
            // null for any other value.
            server.Connected += c => c.Tag = 42;
            server.Disconnected += (s, e) => left = true;
            server.Open();
            using (Connect(port))
            {
                Assert.True(Wait.Until(() => server.GetClient(42) != null));
                Assert.Null(server.GetClient(7));
            }
            Assert.True(Wait.Until(() => left));
            server.Close();
        }
    }
}
