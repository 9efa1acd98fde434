/*
 * Tests Serial_Client over a socat-made line. Each test that needs a port creates a SerialLine in
 * a using block, opens the client on port 7 and writes or reads at the far end, COM8. Received
 * bytes arrive asynchronously, so reads are preceded by waiting on BytesToRead. Disposing the line
 * closes the far end and stops socat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using LORRIVEX.Comms.Serial;
using Xunit;

namespace LORRIVEX.Comms.Tests
{
    /// <summary>
    /// A serial line made by socat: COM7 for Serial_Client, COM8 its far end, both pseudo-terminals
    /// linked in the working directory. The test command preloads stubs/ptyioctl.c so that Mono's
    /// SerialPort can open them.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        private readonly Process _socat;
        /// <summary>
        /// The 5000 ms ReadTimeout makes a read throw TimeoutException instead of blocking forever
        /// if bytes never arrive.
        /// </summary>
        public readonly SerialPort FarEnd = new SerialPort("COM8", 9600) { ReadTimeout = 5000 };

        public SerialLine()
        {
            // Here Stop only deletes links left by an earlier run, so the wait below cannot be
            // satisfied by stale files before socat has made new ones.
            Stop();
            // Both ends are raw with echo off, so bytes pass through unchanged and are not sent
            // back to their writer.
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,link=COM7,raw,echo=0 pty,link=COM8,raw,echo=0") { UseShellExecute = false });
            Assert.True(Wait.Until(() => File.Exists("COM7") && File.Exists("COM8")));
            FarEnd.Open();
        }

        public string Read(int count)
        {
            var bytes = new byte[count];
            // SerialPort.Read may return fewer bytes than asked, so the loop repeats until count
            // bytes are in.
            for (int read = 0; read < count; )
                read += FarEnd.Read(bytes, read, count - read);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Also used during a test to cut the line. WaitForExit makes sure socat has ended before
        /// its links are deleted.
        /// </summary>
        public void Stop()
        {
            if (_socat != null && !_socat.HasExited)
            {
                _socat.Kill();
                _socat.WaitForExit();
            }
            File.Delete("COM7");
            File.Delete("COM8");
        }

        public void Dispose()
        {
            FarEnd.Close();
            Stop();
        }
    }

    public class SerialTests
    {
        private static Serial_Client OpenClient()
        {
            // Port number 7 is opened as "COM7", as DisplayAddress shows.
            var client = new Serial_Client { PortNumber = 7, BaudRate = 9600 };
            Assert.True(client.Open());
            return client;
        }

        [Fact]
        public void Settings_TakeTheListedValuesOnly()
        {
            var client = new Serial_Client();
            // BaudRate takes only listed values: 57600 passes, 1234 throws. CustomBaudRate accepts
            // 1234, and BaudRate then reports it. DataBits refuses both 0 and 9.
            client.BaudRate = 57600;
            Assert.Throws<ArgumentOutOfRangeException>(() => client.BaudRate = 1234);
            client.CustomBaudRate = 1234;
            Assert.Equal(1234, client.BaudRate);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.DataBits = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.DataBits = 9);
        }

        [Fact]
        public void Open_RaisesConnectAndConnected_AndAMissingPortFails()
        {
            using (new SerialLine())
            {
                var client = new Serial_Client { PortNumber = 7, BaudRate = 9600 };
                var events = new List<string>();
                client.Connect += (object sender, object c, ref bool accept) => events.Add("Connect");
                client.Connected += sender => events.Add("Connected");

                Assert.True(client.Open());
                Assert.True(client.IsOpen);
                Assert.Equal("COM7 9600", client.DisplayAddress);
                Assert.Equal(new[] { "Connect", "Connected" }, events);
                client.Close();
            }
            // No link exists for port 99, so Open returns false rather than throwing.
            Assert.False(new Serial_Client { PortNumber = 99 }.Open());
        }

        [Fact]
        public void Data_CrossesTheLineBothWays()
        {
            using (var line = new SerialLine())
            {
                var client = OpenClient();
                Assert.True(client.Write("hi"));
                Assert.True(client.Write(new byte[] { (byte)'!' }));
                // The string write and the byte write reach the far end as the three bytes "hi!".
                Assert.Equal("hi!", line.Read(3));

                line.FarEnd.Write("abc");
                Assert.True(Wait.Until(() => client.BytesToRead == 3));
                byte first;
                // ReadByte takes 'a', and ReadBytes takes the remaining "bc".
                Assert.True(client.ReadByte(out first));
                Assert.Equal((byte)'a', first);
                byte[] rest;
                Assert.True(client.ReadBytes(out rest));
                Assert.Equal("bc", Encoding.UTF8.GetString(rest));

                line.FarEnd.Write("xyz");
                Assert.True(Wait.Until(() => client.BytesToRead == 3));
                string text;
                Assert.True(client.ReadString(out text));
                Assert.Equal("xyz", text);

                line.FarEnd.Write("q");
                Assert.True(Wait.Until(() => client.BytesToRead == 1));
                // ClearInBuffer drops the pending "q".
                Assert.True(client.ClearInBuffer());
                Assert.Equal(0, client.BytesToRead);
                client.Close();
            }
        }

        [Fact]
        public void Close_RaisesDisconnected_ThenReOpenAndCloneWork()
        {
            using (new SerialLine())
            {
                var client = OpenClient();
                bool disconnected = false;
                client.Disconnected += (s, e) => disconnected = true;

                // Disconnected has already been raised when Close returns, since it is checked
                // with no wait.
                Assert.True(client.Close());
                Assert.True(disconnected);
                Assert.False(client.IsOpen);
                Assert.False(client.Write("x"));

                // ReOpen reopens the same port. A clone of an open client is open itself and has
                // the same address.
                Assert.True(client.ReOpen());
                var clone = (Serial_Client)client.Clone();
                Assert.True(clone.IsOpen);
                Assert.Equal(client.DisplayAddress, clone.DisplayAddress);
                client.Close();
            }
        }

        [Fact]
        public void Open_HandsReceivedBytesThresholdToThePort()
        {
            using (new SerialLine())
            {
                var log = new StringWriter();
                var listener = new TextWriterTraceListener(log);
                // Open still returns true when the port refuses the threshold; the failure shows
                // only in the trace output that this listener captures.
                Trace.Listeners.Add(listener);
                var client = new Serial_Client { PortNumber = 7, ReceivedBytesThreshold = 5 };
                Assert.True(client.Open());
                Trace.Listeners.Remove(listener);
                // Reads the private _serialPort field to see the value the port itself holds
                // rather than the client's own property.
                var port = (SerialPort)typeof(Serial_Client).GetField("_serialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
                // Mono's SerialPort refuses the value with NotImplementedException.
                if (Type.GetType("Mono.Runtime") != null)
                    Assert.Contains("NotImplementedException", log.ToString());
                else
                    Assert.Equal(5, port.ReceivedBytesThreshold);
                client.Close();
            }
        }

        [Fact]
        public void ReadString_WithCheckFrame_NeedsBothFrameEnds()
        {
            using (var line = new SerialLine())
            {
                var client = OpenClient();
                // Same framing rules as for Device, with the data coming from the far end.
                client.StartOfFrame = Encoding.UTF8.GetBytes("<");
                client.EndOfFrame = Encoding.UTF8.GetBytes(">");
                string text;

                line.FarEnd.Write("<ok>");
                Assert.True(Wait.Until(() => client.BytesToRead == 4));
                Assert.True(client.ReadString(out text, true));
                Assert.Equal("<ok>", text);
                line.FarEnd.Write("bad>");
                Assert.True(Wait.Until(() => client.BytesToRead == 4));
                Assert.False(client.ReadString(out text, true));
                line.FarEnd.Write("plain");
                Assert.True(Wait.Until(() => client.BytesToRead == 5));
                Assert.True(client.ReadString(out text, false));
                Assert.Equal("plain", text);
                client.Close();
            }
        }

        [Fact]
        public void SafeSerialPort_Dispose_LeavesTheOtherComponentsOfItsContainer()
        {
            var container = new System.ComponentModel.Container();
            var sibling = new System.ComponentModel.Component();
            bool siblingDisposed = false;
            sibling.Disposed += (s, e) => siblingDisposed = true;
            container.Add(sibling);
            // Disposing a SafeSerialPort that was built with a container must not dispose the
            // other components of that container.
            new SafeSerialPort(container).Dispose();
            Assert.False(siblingDisposed);
        }

        [Fact]
        public void GetLastError_KeepsTheCauseOfAFailure_AndErrorCarriesIt()
        {
            // One client is used for both failures, so it shows that Open works again after a
            // failed Open.
            var client = new Serial_Client { PortNumber = 99 };
            CommunicationError raised = null;
            client.Error += (sender, error) => raised = error;
            Assert.Null(client.GetLastError());

            Assert.False(client.Open());
            // Mono's SerialPort opens a port name as a path.
            Assert.Equal("No such file or directory", client.GetLastError().Text);
            Assert.Same(client.GetLastError(), raised);

            using (var line = new SerialLine())
            {
                client.PortNumber = 7;
                Assert.True(client.Open());
                // Killing socat cuts the line under an open client, so the next Write fails and
                // records a time-out.
                line.Stop();
                // Mono's SerialPort reports a failed write as a time-out.
                Assert.False(client.Write("x"));
                Assert.Equal("The operation has timed-out", client.GetLastError().Text);
                client.Close();
            }
        }
    }
}
