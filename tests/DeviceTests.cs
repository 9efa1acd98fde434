/*
 * Drives Device against a single loopback device whose written bytes come back as its own input.
 * Most tests start from Opened and end with Close. Arrival is seen through DataReceived or
 * BytesToRead. Status results are compared with Device's FT_ constants, and failures are checked
 * through GetLastError and the Error event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LORRIVEX.Comms.USB;
using Xunit;

namespace LORRIVEX.Comms.Tests
{
    /// <summary>
    /// Runs Device on the D2XX stand-in in stubs/: one device, serial LB000001, description
    /// "USB Loopback", whose output is wired back to its input.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Uses the parameterless Open and fails the test at once if it returns false, so every
        /// caller starts from an open device.
        /// </summary>
        private static Device Opened()
        {
            var device = new Device();
            Assert.True(device.Open());
            return device;
        }

        [Fact]
        public void Open_EachWay_OpensTheDevice_AndAnUnknownSerialIsNotFound()
        {
            // Open is tried four ways in turn: no argument, the serial number with false, the
            // description with true plus a baud rate, and index 0. Close must return true after
            // each one.
            var device = new Device();
            Assert.True(device.Open());
            Assert.True(device.Close());
            Assert.Equal(Device.FT_OK, device.Open("LB000001", false));
            Assert.True(device.IsOpen);
            Assert.True(device.Close());
            Assert.Equal(Device.FT_OK, device.Open("USB Loopback", true, Device.FT_BAUD_9600));
            // The baud rate given to Open is the one BaudRate reports afterwards.
            Assert.Equal(Device.FT_BAUD_9600, device.BaudRate);
            Assert.True(device.Close());
            Assert.Equal(Device.FT_OK, device.Open((byte)0));
            Assert.True(device.IsOpen);
            Assert.True(device.Close());

            // A fresh Device is used so the failed Open starts from a closed state. The status it
            // returns is also stored as the error code. The cast is needed because
            // CommunicationError.Code is an int.
            var unknown = new Device();
            Assert.Equal(Device.FT_DEVICE_NOT_FOUND, unknown.Open("NOSUCH", false));
            Assert.False(unknown.IsOpen);
            Assert.Equal((int)Device.FT_DEVICE_NOT_FOUND, unknown.GetLastError().Code);
        }

        [Fact]
        public void Written_Data_ComesBackThroughTheLoopback()
        {
            var device = Opened();
            int received = 0;
            // Counts how many times DataReceived is raised; the test only needs it to be raised at
            // least once.
            device.DataReceived += sender => received++;

            // The string and the byte array are written separately but read back as one input of
            // three bytes, "ABC".
            Assert.True(device.Write("AB"));
            Assert.True(device.Write(new byte[] { (byte)'C' }));
            Assert.True(Wait.Until(() => received > 0));
            Assert.Equal(3, device.BytesToRead);
            byte first;
            // ReadByte takes only the first byte, 'A'. ReadBytes then takes all that is left,
            // "BC", so the input is empty before "hello" is written and ReadString returns just
            // that.
            Assert.True(device.ReadByte(out first));
            Assert.Equal((byte)'A', first);
            byte[] rest;
            Assert.True(device.ReadBytes(out rest));
            Assert.Equal("BC", Encoding.ASCII.GetString(rest));
            Assert.True(device.Write("hello"));
            string text;
            Assert.True(device.ReadString(out text));
            Assert.Equal("hello", text);
            device.Close();
        }

        [Fact]
        public void Read_GathersBytesThatArriveInSeveralChunks()
        {
            var device = Opened();
            device.Write("abc");
            // Read(6) starts with only "abc" present. The other three bytes are written 200 ms
            // later from another thread, so Read must keep gathering until all six are in. It ends
            // with read at 6 and data holding "abcdef".
            new System.Threading.Thread(() => { System.Threading.Thread.Sleep(200); device.Write("def"); }).Start();
            var data = new byte[6];
            uint read = 0;
            Assert.Equal(Device.FT_OK, device.Read(6, ref data, ref read));
            Assert.Equal(6u, read);
            Assert.Equal("abcdef", Encoding.ASCII.GetString(data));
            device.Close();
        }

        [Fact]
        public void Close_FromADataReceivedHandler_Returns()
        {
            var device = Opened();
            bool closed = false;
            // Close runs on the thread that raises DataReceived. The test passes only if that
            // Close call comes back with true.
            device.DataReceived += sender => closed = device.Close();
            device.Write("x");
            Assert.True(Wait.Until(() => closed));
        }

        [Fact]
        public void Purges_EmptyTheQueuesThatStatusShows()
        {
            var device = Opened();
            uint rx = 0, tx = 0, events = 0;
            // The four written bytes show up as 4 in the receive count, and ClearInBuffer brings
            // BytesToRead back to 0.
            device.Write("abcd");
            device.GetDataCountInRxBuffer(ref rx);
            Assert.Equal(4u, rx);
            Assert.True(device.ClearInBuffer());
            Assert.Equal(0, device.BytesToRead);

            // With input stopped, "xy" stays on the transmit side: GetStatus shows rx 0 and tx 2
            // until ClearOutBuffer drops them.
            device.StopInTask();
            device.Write("xy");
            Assert.Equal(Device.FT_OK, device.GetStatus(ref rx, ref tx, ref events));
            Assert.Equal(0u, rx);
            Assert.Equal(2u, tx);
            device.ClearOutBuffer();
            device.GetStatus(ref rx, ref tx, ref events);
            Assert.Equal(0u, tx);

            device.RestartInTask();
            device.Write("z");
            // Purge with both flags clears both queues, so rx + tx is 0 wherever "z" happens to be
            // at that moment.
            Assert.Equal(Device.FT_OK, device.Purge(true, true));
            device.GetStatus(ref rx, ref tx, ref events);
            Assert.Equal(0u, rx + tx);
            device.Close();
        }

        [Fact]
        public void LineSettings_AreTaken_AndModemLinesShowInTheModemStatus()
        {
            var device = Opened();
            Assert.Equal(Device.FT_OK, device.SetBaudRate(Device.FT_BAUD_115200));
            // 70000 is not one of the FT_BAUD_ constants, yet SetBaudRate takes it.
            Assert.Equal(Device.FT_OK, device.SetBaudRate(70000));
            Assert.Equal(Device.FT_OK, device.SetDataFormat(Device.FT_BITS_7, Device.FT_STOP_BITS_2, Device.FT_PARITY_EVEN));
            Assert.Equal(Device.FT_OK, device.SetFlowControl(Device.FT_FLOW_RTS_CTS, Device.FT_XON_CHAR, Device.FT_XOFF_CHAR));
            Assert.Equal(Device.FT_OK, device.SetChars(0, 0, 0, 0));
            device.ReadTimeout = 500;
            device.WriteTimeout = 500;

            uint status = 0;
            // In the modem status, RTS shows as 0x10 and DTR as 0x20. Both set gives 0x30,
            // clearing RTS leaves 0x20, and clearing DTR as well gives 0.
            device.SetRts();
            device.SetDtr();
            Assert.Equal(Device.FT_OK, device.GetModemStatus(ref status));
            Assert.Equal(0x30u, status);
            device.ClearRts();
            device.GetModemStatus(ref status);
            Assert.Equal(0x20u, status);
            device.ClearDtr();
            device.GetModemStatus(ref status);
            Assert.Equal(0u, status);
            device.Close();
        }

        [Fact]
        public void EEProm_GivesBackWhatWasWritten_AndRefusesAShortBuffer()
        {
            var device = Opened();
            uint read = 0;
            var back = new byte[3];
            // Three bytes written to the EEPROM are read back unchanged.
            Assert.Equal(Device.FT_OK, device.WriteEEProm(3, new byte[] { 1, 2, 3 }));
            Assert.Equal(Device.FT_OK, device.ReadEEProm(3, back, ref read));
            Assert.Equal(3u, read);
            Assert.Equal(new byte[] { 1, 2, 3 }, back);
            // A count larger than the buffer (4 against 2) gives FT_OTHER_ERROR for both the read
            // and the write.
            Assert.Equal(Device.FT_OTHER_ERROR, device.ReadEEProm(4, new byte[2], ref read));
            Assert.Equal(Device.FT_OTHER_ERROR, device.WriteEEProm(4, new byte[2]));
            device.Close();
        }

        [Fact]
        public void GetDeviceInfo_DescribesTheDevice()
        {
            var device = Opened();
            // GetDeviceInfo fills the ref argument even though it starts out null.
            USBDeviceInfo info = null;
            Assert.Equal(Device.FT_OK, device.GetDeviceInfo(ref info));
            // ToString joins the type, the serial number and the name. The ID comes back as eight
            // upper-case hex digits.
            Assert.Equal("Type: USB, S.N.:LB000001, Name:USB Loopback", info.ToString());
            Assert.Equal("FT_DEVICE_BM", info.GetDeviceTypeAsString());
            Assert.Equal("04036001", info.GetDeviceIDAsString());
            device.Close();
        }

        [Fact]
        public void ControlCalls_SucceedWhileOpen_AndAreRefusedWhenClosed()
        {
            var device = Opened();
            // The calls are gathered as status-returning delegates so the same list can be checked
            // once while open and once after Close.
            var calls = new List<Func<uint>>
            {
                device.Reset, device.ResetPort, device.RestartPort, () => device.SetResetPipeRetryCount(3),
                device.SetBreakOn, device.SetBreakOff
            };
            foreach (var call in calls)
                Assert.Equal(Device.FT_OK, call());
            Assert.True(device.ReOpen());

            device.Close();
            // Once closed, each control call returns FT_DEVICE_NOT_OPENED, and ReOpen, Write and a
            // second Close all return false.
            foreach (var call in calls)
                Assert.Equal(Device.FT_DEVICE_NOT_OPENED, call());
            Assert.False(device.ReOpen());
            Assert.False(device.Write("x"));
            Assert.False(device.Close());
        }

        [Fact]
        public void Clone_DrivesTheSameDevice_AndCloseEndsTheOriginal()
        {
            var device = Opened();
            var clone = (Device)device.Clone();
            // The clone drives the same device: a byte written through the clone is read back
            // through the original.
            Assert.True(clone.Write("q"));
            string text;
            Assert.True(device.ReadString(out text));
            Assert.Equal("q", text);

            // After the original is closed, the clone's own Close still returns true.
            Assert.True(device.Close());
            Assert.False(device.IsOpen);
            Assert.True(clone.Close());
        }

        [Fact]
        public void RestartInTask_BringsBackTheInputThatStopInTaskHeld()
        {
            var device = Opened();
            // While input is stopped, written bytes are held back: BytesToRead stays 0 until
            // RestartInTask releases both bytes, with no wait needed.
            Assert.Equal(Device.FT_OK, device.StopInTask());
            Assert.False(device.IsInputActive);
            device.Write("ab");
            Assert.Equal(0, device.BytesToRead);

            Assert.Equal(Device.FT_OK, device.RestartInTask());
            Assert.True(device.IsInputActive);
            Assert.Equal(2, device.BytesToRead);
            device.Close();
        }

        [Fact]
        public void ConnectionEvents_AreRaisedOnOpenCloseAndRemoval()
        {
            var device = new Device();
            var events = new List<string>();
            device.Connect += (object sender, object client, ref bool accept) => events.Add("Connect");
            device.Connected += sender => events.Add("Connected");
            device.Disconnected += (sender, e) => events.Add("Disconnected");
            device.ForciblyDisconnected += (sender, e) => events.Add("ForciblyDisconnected");
            device.ConnectionLost += (sender, e) => events.Add("ConnectionLost");

            // Open raises Connect, then Connected. NotifyUsbDeviceRemoved raises Disconnected,
            // ForciblyDisconnected and ConnectionLost in that order. The later Open and Close
            // repeat Connect, Connected and Disconnected.
            device.Open();
            device.NotifyUsbDeviceRemoved();
            device.Open("LB000001", false);
            device.Close();

            Assert.Equal(new[] { "Connect", "Connected", "Disconnected", "ForciblyDisconnected", "ConnectionLost",
                "Connect", "Connected", "Disconnected" }, events);
        }

        [Fact]
        public void DataReceived_WaitsForReceivedBytesThreshold()
        {
            var device = Opened();
            int received = 0;
            // With a threshold of 4, two bytes raise nothing within 100 ms. The next two bring the
            // total to 4 and the event follows.
            device.ReceivedBytesThreshold = 4;
            device.DataReceived += sender => received++;

            device.Write("ab");
            System.Threading.Thread.Sleep(100);
            Assert.Equal(0, received);
            device.Write("cd");
            Assert.True(Wait.Until(() => received > 0));
            device.Close();
        }

        [Fact]
        public void ReadString_WithCheckFrame_NeedsBothFrameEnds()
        {
            var device = Opened();
            // When checkFrame is true, ReadString returns "<ok>" with its markers and refuses
            // "bad>", which has no start marker. When it is false, any text is returned.
            device.StartOfFrame = Encoding.UTF8.GetBytes("<");
            device.EndOfFrame = Encoding.UTF8.GetBytes(">");
            string text;

            device.Write("<ok>");
            Assert.True(device.ReadString(out text, true));
            Assert.Equal("<ok>", text);
            device.Write("bad>");
            Assert.False(device.ReadString(out text, true));
            device.Write("plain");
            Assert.True(device.ReadString(out text, false));
            Assert.Equal("plain", text);
            device.Close();
        }

        [Fact]
        public void GetLastError_KeepsTheFailingStatus_AndErrorCarriesIt()
        {
            var device = Opened();
            CommunicationError raised = null;
            device.Error += (sender, error) => raised = error;
            // GetLastError is null until something fails.
            Assert.Null(device.GetLastError());

            byte[] nothing;
            // ReadBytes on an empty input fails and records FT_OTHER_ERROR. The Error handler
            // receives the very object that GetLastError returns.
            Assert.False(device.ReadBytes(out nothing));

            Assert.Equal((int)Device.FT_OTHER_ERROR, device.GetLastError().Code);
            Assert.Same(device.GetLastError(), raised);
            device.Close();
        }
    }
}
