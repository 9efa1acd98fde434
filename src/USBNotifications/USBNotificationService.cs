/*
 * Runs a dedicated background thread with a Windows Forms message loop so that
 * MessageHandlingWindow can raise USB added and removed events. Those events are re-raised through
 * the static UsbDeviceAdded and UsbDeviceRemoved handlers with a null sender. Setup starts from
 * the static constructor on a thread pool task, so first access to the class does not wait for the
 * thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LORRIVEX.Comms.USBNotifications
{
    public static class USBNotificationService
    {
        private static Thread messagePump;
        private static AutoResetEvent messagePumpRunning;
        private static MessageHandlingWindow messageHandler;

        public static EventHandler UsbDeviceAdded;
        public static EventHandler UsbDeviceRemoved;

        static USBNotificationService()
        {
            messagePumpRunning = new AutoResetEvent(false);
            messageHandler = null;
            Task.Run(() => { Start(); });
        }

        /// <summary>
        /// Blocks its pool task until RunMessagePumpThread signals that the handler exists and its
        /// events are wired. Because the pump is a background thread, it does not keep the process
        /// alive.
        /// </summary>
        private static void Start()
        {
            if (messagePump == null)
            {
                // create a manual message pump thread
                messagePump = new Thread(RunMessagePumpThread) { Name = "ManualMessagePump" };
                messagePump.IsBackground = true;
                messagePump.Start();
                // do NOT return to caller until the thread has started
                messagePumpRunning.WaitOne();
            }
        }

        private static void RunMessagePumpThread()
        {
            messageHandler = new MessageHandlingWindow();
            messageHandler.UsbDeviceAdded += MessageHandler_UsbDeviceAdded;
            messageHandler.UsbDeviceRemoved += MessageHandler_UsbDeviceRemoved;
            messagePumpRunning.Set();
            // Runs the message loop on this thread until the application exits, so subscribers to
            // both events are called on this thread.
            Application.Run();
        }

        private static void MessageHandler_UsbDeviceAdded(object sender, EventArgs e)
        {
            if (UsbDeviceAdded != null)
                UsbDeviceAdded(null, e);
        }

        private static void MessageHandler_UsbDeviceRemoved(object sender, EventArgs e)
        {
            if (UsbDeviceRemoved != null)
                UsbDeviceRemoved(null, e);
        }
    }
}
