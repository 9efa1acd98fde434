/*
 * Checks that device-change messages raise the USB notification service's events, and that those
 * events reach the registered devices. The first test drives the service's own window through
 * reflection. The other two tests call the service's event delegates directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using LORRIVEX.Comms.USB;
using LORRIVEX.Comms.USBNotifications;
using Xunit;

namespace LORRIVEX.Comms.Tests
{
    /// <summary>
    /// Nothing sends WM_DEVICECHANGE under Mono: the messages are handed to the service's own
    /// window, made on its running pump thread.
    /// </summary>
    public class USBNotificationTests
    {
        /// <summary>
        /// Reads the private static messageHandler field and waits up to five seconds for the pump
        /// thread to set it. It then calls the window's WndProc by reflection, with the event type
        /// as wParam and a zero lParam.
        /// </summary>
        private static void SendToServiceWindow(int message, int eventType)
        {
            var field = typeof(USBNotificationService).GetField("messageHandler", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True(Wait.Until(() => field.GetValue(null) != null));
            var window = (NativeWindow)field.GetValue(null);
            var wndProc = typeof(MessageHandlingWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            wndProc.Invoke(window, new object[] { Message.Create(window.Handle, message, (IntPtr)eventType, IntPtr.Zero) });
        }

        [Fact]
        public void DeviceChangeMessages_RaiseTheServiceEvents()
        {
            var events = new List<string>();
            EventHandler added = (s, e) => events.Add("Added");
            EventHandler removed = (s, e) => events.Add("Removed");
            USBNotificationService.UsbDeviceAdded += added;
            USBNotificationService.UsbDeviceRemoved += removed;
            try
            {
                // Going by the expected list, 0x8004 raises removal and 0x8000 raises arrival.
                // 0x0007, and a different message that carries 0x8004, raise nothing.
                SendToServiceWindow(0x0219, 0x8004);
                SendToServiceWindow(0x0219, 0x8000);
                SendToServiceWindow(0x0219, 0x0007);
                SendToServiceWindow(0x0010, 0x8004);
            }
            finally
            {
                USBNotificationService.UsbDeviceAdded -= added;
                USBNotificationService.UsbDeviceRemoved -= removed;
            }
            Assert.Equal(new[] { "Removed", "Added" }, events);
        }

        [Fact]
        public void RemovalAndArrival_ReachTheRegisteredDevices()
        {
            var events = new List<string>();
            // Each device is opened and records its loss and recovery events under its own name.
            Func<string, Device> open = name =>
            {
                var device = new Device();
                Assert.True(device.Open());
                device.ConnectionLost += (s, e) => events.Add(name + " lost");
                device.ConnectionRecovered += (s, e) => events.Add(name + " recovered");
                return device;
            };
            var stillOpen = open("open");
            var lost = open("lost");
            lost.CloseBecauseOfConnectionLost();
            var closed = open("closed");
            closed.Close();

            USBNotificationService.UsbDeviceRemoved(null, EventArgs.Empty);
            Assert.False(stillOpen.IsOpen);
            USBNotificationService.UsbDeviceAdded(null, EventArgs.Empty);

            // Sorting removes any dependence on delivery order. The explicitly closed device
            // reports nothing, while the other two each report one loss and one recovery.
            events.Sort();
            Assert.Equal(new[] { "lost lost", "lost recovered", "open lost", "open recovered" }, events);
            // Keeps both devices referenced until after the events, so they cannot be collected
            // before being notified.
            GC.KeepAlive(stillOpen);
            GC.KeepAlive(lost);
        }

        [Fact]
        public void DevicesRegisteringAtOnce_AreAllReached()
        {
            var devices = new Device[2000];
            int recovered = 0;
            for (int i = 0; i < devices.Length; i++)
            {
                devices[i] = new Device();
                // Interlocked keeps the count exact if handlers run on several threads.
                devices[i].ConnectionRecovered += (s, e) => System.Threading.Interlocked.Increment(ref recovered);
            }
            // Registers all 2000 devices concurrently, so the count matches only if no
            // registration is lost.
            System.Threading.Tasks.Parallel.ForEach(devices, DeviceNotificationService.AddDevice);
            USBNotificationService.UsbDeviceAdded(null, EventArgs.Empty);
            // Unregistering afterwards keeps these devices out of later tests' notifications.
            foreach (var device in devices)
                DeviceNotificationService.RemoveDevice(device);
            Assert.Equal(devices.Length, recovered);
        }
    }
}
