/*
 * Describes a USB device found by enumeration, and keeps a registry of live Device objects that
 * are told about USB plug and unplug events. USBDeviceInfo stores raw fixed-size byte buffers and
 * numeric fields and turns them into text on demand, exposing the serial number and description as
 * the strings SerialNumber and Name. DeviceNotificationService subscribes once, in its static
 * constructor, to USBNotificationService and passes each added or removed event on to every
 * registered Device still alive. Devices are held by weak reference, so registering a device does
 * not keep it from being collected, and dead entries are pruned while notifying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORRIVEX.Logging;
using LORRIVEX.Utils;
using LORRIVEX.Utils.Devices;


namespace LORRIVEX.Comms.USB
{
    /// <summary>
    /// Reports its type as "USB". SerialNumber and Name are decoded from SerialNumberBytes and
    /// DescriptionBytes on every read, and both setters throw, so these values change only through
    /// the byte arrays.
    /// </summary>
    public class USBDeviceInfo : DeviceInfo
    {
        public override string TypeName
        {
            get
            {
                return "USB";
            }
        }

        public override string SerialNumber
        {
            get
            {
                return GetDeviceSerialNumberAsString();
            }
            set
            {
                throw new Exception("Not implemented.");
            }
        }

        /// <summary>
        /// Starts as 16 zero bytes. The setter can replace it with an array of any length, and
        /// GetDeviceSerialNumberAsString always reads whichever array is current.
        /// </summary>
        private byte[] _serialNumber = new byte[16];

        public byte[] SerialNumberBytes
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
            }
        }

       
        /// <summary>
        /// Starts as 64 zero bytes and is the source of Name.
        /// </summary>
        private byte[] _description = new byte[64];

        public byte[] DescriptionBytes
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        public override string Name
        {
            get
            {
                return GetDeviceDescriptionAsString();
            }
            set
            {
                throw new Exception("Not implemented.");
            }
        }

        private byte[] _dummy = new byte[64];

        public byte[] Dummy
        {
            get
            {
                return _dummy;
            }
            set
            {
                _dummy = value;
            }
        }

        public uint Flags
        {
            get;
            set;
        }

        public uint Type
        {
            get;
            set;
        }
        public uint ID
        {
            get;
            set;
        }
        public uint LocId
        {
            get;
            set;
        }
        public uint FTHandle
        {
            get;
            set;
        }

        /// <summary>
        /// Values that GetDeviceTypeAsString compares Type against. Type is a plain uint, so it can
        /// hold values outside this list.
        /// </summary>
        public enum DeviceTypes : uint
        {
            FT_DEVICE_BM = 0x000000,
            FT_DEVICE_AM = 0x000001,
            FT_DEVICE_100AX = 0x000002,
            FT_DEVICE_UNKNOWN = 0x000003,
            FT_DEVICE_2232C = 0x000004
        }

        

        public string GetDeviceFlagsAsString()
        {
            string strFlags = this.Flags.ToString();
            return strFlags;
        }

        /// <summary>
        /// Casts Type to DeviceTypes and picks the matching name. For example, Type 4 gives
        /// "FT_DEVICE_2232C", while 3 and any value without a case, such as 9, fall to the default
        /// and give "FT_DEVICE_UNKNOWN".
        /// </summary>
        public string GetDeviceTypeAsString()
        {
            string strType = "";
            switch ((DeviceTypes)this.Type)
            {
                case DeviceTypes.FT_DEVICE_100AX:
                    strType = "FT_DEVICE_100AX";
                    break;
                case DeviceTypes.FT_DEVICE_2232C:
                    strType = "FT_DEVICE_2232C";
                    break;
                case DeviceTypes.FT_DEVICE_AM:
                    strType = "FT_DEVICE_AM";
                    break;
                case DeviceTypes.FT_DEVICE_BM:
                    strType = "FT_DEVICE_BM";
                    break;
                default:
                    strType = "FT_DEVICE_UNKNOWN";
                    break;
            }

            return strType;
        }

        public string GetDeviceIDAsString()
        {
            // The null check lets a null result from NumericFunctions pass through unchanged;
            // otherwise NUL characters at either end are trimmed.
            string strID = NumericFunctions.ConvertUINTToHexString(this.ID);
            if (strID != null)
                strID = strID.Trim('\0');
            return strID;

        }
        public string GetDeviceLocalizationIDAsString()
        {
            string strLocId = NumericFunctions.ConvertUINTToHexString(this.LocId);
            if (strLocId != null)
                strLocId = strLocId.Trim('\0');
            return strLocId;

        }
        public string GetDeviceSerialNumberAsString()
        {
            // Decodes the whole current buffer, then strips NUL characters at both ends, so NUL
            // padding at the edges does not reach SerialNumber or ToString.
            string strSerialNumber = Functions.GetStringFromByteArray(_serialNumber);
            if (strSerialNumber != null)
                strSerialNumber = strSerialNumber.Trim('\0');
            return strSerialNumber;
        }
        public string GetDeviceDescriptionAsString()
        {
            string strDescription = Functions.GetStringFromByteArray(this.DescriptionBytes);
            if (strDescription != null)
                strDescription = strDescription.Trim('\0');
            return strDescription;
        }
        public string GetDeviceDummyValueAsString()
        {
            string strDummy = Functions.GetStringFromByteArray(this.Dummy);
            if (strDummy != null)
                strDummy = strDummy.Trim('\0');
            return strDummy;
        }
        public string GetDeviceHandleAsString()
        {
            string strFHandle = NumericFunctions.ConvertUINTToHexString(this.FTHandle);
            if (strFHandle != null)
                strFHandle = strFHandle.Trim('\0');
            return strFHandle;

        }
        /// <summary>
        /// Reads SerialNumber and Name, so each call decodes both byte buffers again.
        /// </summary>
        public override string ToString()
        {
            return String.Format("Type: {0}, S.N.:{1}, Name:{2}", TypeName, SerialNumber, Name);
        }
    }

    /// <summary>
    /// Registry of Device objects that are notified about USB changes.
    /// </summary>
    public static class DeviceNotificationService
    {
        private static List<WeakReference<Device>> _devices;

        /// <summary>
        /// Subscribing touches USBNotificationService, which runs its static constructor and starts
        /// its message pump. The first use of this class therefore also starts USB change
        /// monitoring.
        /// </summary>
        static DeviceNotificationService()
        {
            _devices = new List<WeakReference<Device>>();
            USBNotifications.USBNotificationService.UsbDeviceAdded += USBNotificationService_UsbDeviceAdded;
            USBNotifications.USBNotificationService.UsbDeviceRemoved += USBNotificationService_UsbDeviceRemoved;
        }

        private static void USBNotificationService_UsbDeviceAdded(object sender, EventArgs e)
        {
            // Iterate over a copy because dead entries are removed from _devices inside the loop.
            // Removing from the list being enumerated would throw InvalidOperationException.
            // Devices register on their own threads, so the list is only touched under its lock.
            WeakReference<Device>[] devices;
            lock (_devices)
                devices = _devices.ToArray();
            foreach (var weakReferenceToDevice in devices)
            {
                try
                {
                    Device device;
                    if (weakReferenceToDevice.TryGetTarget(out device))
                    {
                        device.NotifyUsbDeviceAdded();
                    }
                    else
                    {
                        lock (_devices)
                            _devices.Remove(weakReferenceToDevice);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError("Error occured while notifying device about USB device change", ex);
                }
            }
        }

        /// <summary>
        /// Works like the added handler but calls NotifyUsbDeviceRemoved. It snapshots the list
        /// under the lock and notifies each live device outside the lock. An exception from one
        /// device is logged, so the remaining devices still get the event.
        /// </summary>
        private static void USBNotificationService_UsbDeviceRemoved(object sender, EventArgs e)
        {
            WeakReference<Device>[] devices;
            lock (_devices)
                devices = _devices.ToArray();
            foreach (var weakReferenceToDevice in devices)
            {
                try
                {
                    Device device;
                    if (weakReferenceToDevice.TryGetTarget(out device))
                    {
                        device.NotifyUsbDeviceRemoved();
                    }
                    else
                    {
                        lock (_devices)
                            _devices.Remove(weakReferenceToDevice);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError("Error occured while notifying device about USB device change", ex);
                }
            }
        }


        /// <summary>
        /// A device that already has a live entry is not added twice. Entries whose target is gone
        /// never match, so they do not block a new registration.
        /// </summary>
        public static void AddDevice(Device device)
        {
            lock (_devices)
            {
                var deviceReferenceAlreadyExists = _devices.Any(x =>
                {
                    Device wrefVal;
                    return (x.TryGetTarget(out wrefVal) && wrefVal == device);
                });
                if (!deviceReferenceAlreadyExists)
                    _devices.Add(new WeakReference<Device>(device));
            }
        }

        /// <summary>
        /// SingleOrDefault throws if more than one live entry matches. AddDevice keeps at most one
        /// entry per live device, so this lookup finds one entry or null, and a device that was
        /// never registered is ignored.
        /// </summary>
        public static void RemoveDevice(Device device)
        {
            lock (_devices)
            {
                var deviceToRemove = _devices.SingleOrDefault(x =>
                {
                    Device wrefVal;
                    return (x.TryGetTarget(out wrefVal) && wrefVal == device);
                });

                if (deviceToRemove != null)
                    _devices.Remove(deviceToRemove);
            }
        }
    }
}
