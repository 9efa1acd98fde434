using System;
using System.Windows.Forms;

namespace LORRIVEX.Comms.USBNotifications
{
    /// <summary>
    /// A hidden window whose handle is made by the thread that creates it, so that thread pumps
    /// its messages. Turns WM_DEVICECHANGE arrivals and removals into events.
    /// </summary>
    internal class MessageHandlingWindow : NativeWindow
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        public event EventHandler UsbDeviceAdded;
        public event EventHandler UsbDeviceRemoved;

        public MessageHandlingWindow()
        {
            // Mono's X11 driver throws from CreateHandle when the caption is null.
            CreateHandle(new CreateParams { Caption = "USB notifications" });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                int eventType = m.WParam.ToInt32();
                if (eventType == DBT_DEVICEARRIVAL && UsbDeviceAdded != null)
                    UsbDeviceAdded(this, EventArgs.Empty);
                else if (eventType == DBT_DEVICEREMOVECOMPLETE && UsbDeviceRemoved != null)
                    UsbDeviceRemoved(this, EventArgs.Empty);
            }
            base.WndProc(ref m);
        }
    }
}
