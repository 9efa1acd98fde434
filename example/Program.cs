using System;
using LORRIVEX.Comms.TCPIP;

namespace LORRIVEX.Comms.Example
{
    /// <summary>
    /// Starts a Tcp_XmlServer on the port given as the argument and prints each XML document a
    /// client sends (as UTF-16LE text) and each client that leaves, until Enter is pressed.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var server = new Tcp_XmlServer(int.Parse(args[0]));
            server.XmlReceive += (sender, xml) => Console.WriteLine("Document: " + xml.OuterXml);
            server.Disconnected += (sender, e) => Console.WriteLine("Client left");
            server.Open();
            Console.WriteLine("Listening on port " + args[0] + ". Press Enter to stop.");
            Console.ReadLine();
            server.Close();
            // Exits here: returning from Main lets Mono abort the pool thread that logs the stop, at times fatally.
            Environment.Exit(0);
        }
    }
}
