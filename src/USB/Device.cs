/*
 * Drives a USB serial adapter through the FTD2XX native library and exposes it as an
 * ICommunication. An Open overload obtains a handle with retries, then Initialize resets and
 * configures the device, starts a background polling thread, registers with
 * DeviceNotificationService and raises Connect and Connected. The low-level methods return D2XX
 * status numbers and answer FT_DEVICE_NOT_OPENED while _isOpen is false. The bool-returning
 * interface methods wrap them, swallow exceptions, and route open, close, read and write statuses
 * through Succeeded into GetLastError and the Error event. _isOpen and _deviceHandle are shared
 * with the polling thread, which raises DataReceived and stops once CloseInternal clears _isOpen.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.USB
{
    /// <summary>
    /// One instance holds at most one handle; every Open overload returns early while _isOpen is
    /// true, so a second open needs a close first.
    /// </summary>
    public class Device : ICommunication
    {
        #region Constants

        #region Baudrates
        /// <summary>
        /// BaudRate accepts exactly these rates, and SetBaudRate passes only these to
        /// FT_SetBaudRate; any other value takes the divisor path in SetBaudRate.
        /// </summary>
        public const uint FT_BAUD_300 = 300;
        public const uint FT_BAUD_600 = 600;
        public const uint FT_BAUD_1200 = 1200;
        public const uint FT_BAUD_2400 = 2400;
        public const uint FT_BAUD_4800 = 4800;
        public const uint FT_BAUD_9600 = 9600;
        public const uint FT_BAUD_14400 = 14400;
        public const uint FT_BAUD_19200 = 19200;
        public const uint FT_BAUD_38400 = 38400;
        public const uint FT_BAUD_57600 = 57600;
        public const uint FT_BAUD_115200 = 115200;
        public const uint FT_BAUD_230400 = 230400;
        public const uint FT_BAUD_460800 = 460800;
        public const uint FT_BAUD_921600 = 921600;
        #endregion
        #region Errors
        /// <summary>
        /// Status numbers returned by the native calls and passed on by the wrapper methods.
        /// FT_DEVICE_NOT_OPENED, FT_OTHER_ERROR and FT_NOT_ENOUGH_DATA_READ are also produced by
        /// this class itself, without any native call.
        /// </summary>
        public const uint FT_OK = 0;
        public const uint FT_INVALID_HANDLE = 1;
        public const uint FT_DEVICE_NOT_FOUND = 2;
        public const uint FT_DEVICE_NOT_OPENED = 3;
        public const uint FT_IO_ERROR = 4;
        public const uint FT_INSUFFICIENT_RESOURCES = 5;
        public const uint FT_INVALID_PARAMETER = 6;
        public const uint FT_INVALID_BAUD_RATE = 7;
        public const uint FT_DEVICE_NOT_OPENED_FOR_ERASE = 8;
        public const uint FT_DEVICE_NOT_OPENED_FOR_WRITE = 9;
        public const uint FT_FAILED_TO_WRITE_DEVICE = 10;
        public const uint FT_EEPROM_READ_FAILED = 11;
        public const uint FT_EEPROM_WRITE_FAILED = 12;
        public const uint FT_EEPROM_ERASE_FAILED = 13;
        public const uint FT_EEPROM_NOT_PRESENT = 14;
        public const uint FT_EEPROM_NOT_PROGRAMMED = 15;
        public const uint FT_INVALID_ARGS = 16;
        public const uint FT_NOT_SUPPORTED = 17;
        public const uint FT_OTHER_ERROR = 18;
        public const uint FT_NOT_ENOUGH_DATA_READ = 19;
        #endregion
        #region DeviceSearch
        /// <summary>
        /// Flags for FT_OpenEx; Open(string, bool, uint) picks the description flag or the
        /// serial-number flag from its bool argument.
        /// </summary>
        public const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
        public const uint FT_OPEN_BY_DESCRIPTION = 2;
        public const uint FT_OPEN_BY_LOCATION = 4;
        public const uint FT_LIST_NUMBER_ONLY = 0x80000000;
        public const uint FT_LIST_BY_INDEX = 0x40000000;
        public const uint FT_LIST_ALL = 0x20000000;
        /// <summary>
        /// The OR of the three list flags, 0x80000000 | 0x40000000 | 0x20000000 = 0xE0000000.
        /// </summary>
        public const uint FT_LIST_MASK = (FT_LIST_NUMBER_ONLY | FT_LIST_BY_INDEX | FT_LIST_ALL);
        #endregion
        #region DataFormat
        /// <summary>
        /// SetDataFormat accepts only these values and replaces anything else with 8 data bits,
        /// stop-bit code 0 (one stop bit) and no parity.
        /// </summary>
        public const Byte FT_BITS_8 = 8;
        public const Byte FT_BITS_7 = 7;
        public const Byte FT_BITS_6 = 6;
        public const Byte FT_BITS_5 = 5;
        public const Byte FT_STOP_BITS_1 = 0;
        public const Byte FT_STOP_BITS_1_5 = 1;
        public const Byte FT_STOP_BITS_2 = 2;
        public const Byte FT_PARITY_NONE = 0;
        public const Byte FT_PARITY_ODD = 1;
        public const Byte FT_PARITY_EVEN = 2;
        public const Byte FT_PARITY_MARK = 3;
        public const Byte FT_PARITY_SPACE = 4;
        #endregion
        #region FlowControl
        /// <summary>
        /// SetFlowControl accepts exactly one of these four values, so a combination such as 0x0100
        /// | 0x0200 = 0x0300 falls back to FT_FLOW_NONE.
        /// </summary>
        public const UInt16 FT_FLOW_NONE = 0x0000;
        public const UInt16 FT_FLOW_RTS_CTS = 0x0100;
        public const UInt16 FT_FLOW_DTR_DSR = 0x0200;
        public const UInt16 FT_FLOW_XON_XOFF = 0x0400;
        #endregion
        #region SpecialFlowControlCharacters
        /// <summary>
        /// SetFlowControl passes on only these two bytes or 0; any other xOn or xOff byte becomes
        /// 0.
        /// </summary>
        public const Byte FT_XON_CHAR = 0x11;
        public const Byte FT_XOFF_CHAR = 0x13;
        #endregion
        #region Purge
        /// <summary>
        /// Bits OR'ed together by Purge; both set gives a mask of 3.
        /// </summary>
        public const UInt32 FT_PURGE_RX = 1;
        public const UInt32 FT_PURGE_TX = 2;
        #endregion
        #region Events
        public const UInt32 FT_EVENT_RXCHAR = 1;
        public const UInt32 FT_EVENT_MODEM_STATUS = 2;
        #endregion
        #region Timeout
        /// <summary>
        /// Timeouts are in milliseconds. These hold until ReadTimeout or WriteTimeout is set, and
        /// Initialize applies the held values on every open.
        /// </summary>
        public const UInt32 FT_DEFAULT_RX_TIMEOUT = 2000;
        public const UInt32 FT_DEFAULT_TX_TIMEOUT = 2000;
        #endregion
        #endregion
        #region Methods imported from d2xx
        /// <summary>
        /// Each import returns a D2XX status compared against the error constants above; the handle
        /// is passed as the UInt32 held in _deviceHandle.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_Open();

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_Open(UInt32 niID, ref UInt32 niHandle);

        /// <summary>
        /// The ID bytes come from Open(string, bool, uint), built from the device ID string, and
        /// uiFlags selects how they are matched.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_OpenEx([MarshalAs(UnmanagedType.LPArray)]Byte[] p_Arg1, UInt32 uiFlags, ref UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_Read(UInt32 uiHandle, [MarshalAs(UnmanagedType.LPArray)]Byte[] p_Buffer, UInt32 uiBytes2Read, ref UInt32 uiBytesRead);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_Write(UInt32 uiHandle, [MarshalAs(UnmanagedType.LPArray)]Byte[] p_Buffer, UInt32 uiBytes2Write, ref UInt32 uiBytesWritten);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_ResetDevice(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetBaudRate(UInt32 uiHandle, UInt32 uiBaudRate);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetDivisor(UInt32 uiHandle, UInt16 usiDivisor);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetDataCharacteristics(UInt32 uiHandle, Byte nbWordLength, Byte stopBits, Byte parity);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetFlowControl(UInt32 uiHandle, UInt16 usiFlowControl, Byte xOn, Byte xOff);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetDtr(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_ClrDtr(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetRts(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_ClrRts(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_GetModemStatus(UInt32 uiHandle, ref UInt32 uiModemStatus);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetChars(UInt32 uiHandle, Byte eventChar, Byte eventCharEnd, Byte errorChar, Byte errorCharEnd);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_Purge(UInt32 uiHandle, UInt32 uiMask);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetTimeouts(UInt32 uiHandle, UInt32 uiReadTimeout, UInt32 uiWriteTimeout);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_GetQueueStatus(UInt32 uiHandle, ref UInt32 uiAmountInRxQueue);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetBreakOn(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetBreakOff(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_GetStatus(UInt32 uiHandle, ref  UInt32 uiAmountInRxQueue, ref UInt32 uiAmountInTxQueue, ref UInt32 uiEventStatus);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetEventNotification(UInt32 uiHandle, UInt32 uiEventMask, [MarshalAs(UnmanagedType.LPArray)]Byte[] p_Arg);

        /// <summary>
        /// The three arrays are supplied by USBDeviceInfo and filled by the library; GetDeviceInfo
        /// copies the type and ID out afterwards.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_GetDeviceInfo(UInt32 uiHandle, ref UInt32 uiDeviceType, ref UInt32 uiDeviceID, [MarshalAs(UnmanagedType.LPArray)]Byte[] p_SerialNo, [MarshalAs(UnmanagedType.LPArray)]Byte[] p_Description, [MarshalAs(UnmanagedType.LPArray)]Byte[] p_Dummy);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_SetResetPipeRetryCount(UInt32 uiHandle, UInt32 uiRetryCount);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_StopInTask(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_RestartInTask(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_ResetPort(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_CyclePort(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_Close();

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_Close(UInt32 uiHandle);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_EE_UARead(UInt32 uiHandle, [MarshalAs(UnmanagedType.LPArray)]Byte[] p_Data, UInt32 uiDataLength, ref UInt32 dataRead);

        [DllImport("FTD2XX.dll")]
        static extern UInt32 FT_EE_UAWrite(UInt32 uiHandle, Byte[] p_Data, UInt32 uiDataLength);
        #endregion
        #region Vars
        /// <summary>
        /// Zero until an Open overload fills it through its ref argument; a failed close leaves the
        /// old value in place.
        /// </summary>
        UInt32 _deviceHandle = 0;
        #endregion

        /// <summary>
        /// Created by Initialize on each successful open and joined by CloseInternal.
        /// </summary>
        private Thread _incomingDataCheckingThread;

        #region Interface of ICommunication
        /// <summary>
        /// The status of the queue query is ignored; while closed the count stays 0, so the
        /// property returns 0.
        /// </summary>
        public int BytesToRead
        {
            get
            {
                UInt32 _count = 0;

                this.GetDataCountInRxBuffer(ref _count);

                return Convert.ToInt32(_count);
            }
        }

        /// <summary>
        /// Fixed at 0; assigned values are discarded.
        /// </summary>
        public int OpenTimeout
        {
            get { return 0; }
            set { }
        }

        public EncodingFormat EncodingFormat
        {
            get { return _encodingFormat; }
            set { _encodingFormat = value; }
        }
        /// <summary>
        /// Values of 0 or less are ignored, so after a positive value is set the threshold cannot
        /// go back to 0. At the default of 0, any growth of the receive queue fires DataReceived.
        /// </summary>
        public int ReceivedBytesThreshold 
        {
            get { return _receiveBytesThreshold; }
            set 
            {
                if (value > 0)
                    _receiveBytesThreshold = value;
            }
        } 
        public byte[] StartOfFrame 
        {
            // Never returns null; an unset frame reads as an empty array, which ReadString with
            // checkFrame treats as matching anything.
            get
            {
                if (_startOfFrame != null)
                    return _startOfFrame;
                else
                    return new byte[0];
            }
            set { _startOfFrame = value; }
        }
        public byte[] EndOfFrame 
        {
            get
            {
                if (_endOfFrame != null)
                    return _endOfFrame;
                else
                    return new byte[0];
            }
            set { _endOfFrame = value; }
        }

        /// <summary>
        /// Applied to the device by Initialize through SetBaudRate on every successful open.
        /// </summary>
        private UInt32 _baudRate = FT_BAUD_38400;

        public UInt32 BaudRate
        {
            get { return _baudRate; }
            // Only stores the rate and does not touch an open device; it takes effect at the next
            // Initialize. A rate not in the list, such as 250000, is silently dropped and the
            // previous value is kept.
            set
            {
                switch (value)
                {
                    case FT_BAUD_300:
                    case FT_BAUD_600:
                    case FT_BAUD_1200:
                    case FT_BAUD_2400:
                    case FT_BAUD_4800:
                    case FT_BAUD_9600:
                    case FT_BAUD_14400:
                    case FT_BAUD_19200:
                    case FT_BAUD_38400:
                    case FT_BAUD_57600:
                    case FT_BAUD_115200:
                    case FT_BAUD_230400:
                    case FT_BAUD_460800:
                    case FT_BAUD_921600:
                        _baudRate = value;
                        break;
                    default:
                        break;
                }
            }
        }

        private bool _isOpen = false;
        public bool IsOpen { get { return _isOpen; } }

        /// <summary>
        /// Starts true and is cleared only by a successful StopInTask and set again only by a
        /// successful RestartInTask.
        /// </summary>
        private bool _isInputActive = true;

        public bool IsInputActive
        {
            get { return _isInputActive; }
        }

        private UInt32 _readTimeout = FT_DEFAULT_RX_TIMEOUT;

        public int ReadTimeout
        {
            get { return Convert.ToInt32(_readTimeout); }
            // Values of 0 or less are ignored. While closed, SetTimeouts returns
            // FT_DEVICE_NOT_OPENED and that status is discarded, but the stored value still
            // counts. Read also uses _readTimeout as its own overall time limit.
            set
            {
                if (value > 0)
                {
                    _readTimeout = Convert.ToUInt32(value);
                    this.SetTimeouts(_readTimeout, _writeTimeout);
                }
            }
        }

        private UInt32 _writeTimeout = FT_DEFAULT_TX_TIMEOUT;

        public int WriteTimeout
        {
            get { return Convert.ToInt32(_writeTimeout); }
            set
            {
                // Same rule as ReadTimeout: non-positive values are ignored, and the native call
                // is attempted only if the device is open.
                if (value > 0)
                {
                    _writeTimeout = Convert.ToUInt32(value);
                    SetTimeouts(_readTimeout, _writeTimeout);
                }
            }
        }

        private EncodingFormat _encodingFormat = EncodingFormat.UTF8;

        private int _receiveBytesThreshold = 0;

        private byte[] _startOfFrame = null;

        private byte[] _endOfFrame = null;

        /// <summary>
        /// Set by each successful Open overload to the overload that succeeded; Open() changes only
        /// this field and leaves _openCommandParameters as it was.
        /// </summary>
        private OpenCommandType? _calledOpenCommand = null;

        private object[] _openCommandParameters = null;

        /// <summary>
        /// Replaced by Succeeded on each failure and never reset by a later success.
        /// </summary>
        private CommunicationError _lastError = null;

        /// <summary>
        /// Always empty for this transport.
        /// </summary>
        public string DisplayAddress
        {
            get { return string.Empty; }
        }

        #endregion
        #region Event handler
        /// <summary>
        /// Connect and Connected are raised by Initialize; Disconnected by CloseInternal after a
        /// successful FT_Close; ForciblyDisconnected and ConnectionLost by NotifyUsbDeviceRemoved;
        /// ConnectionRecovered by NotifyUsbDeviceAdded; Error by Succeeded; DataReceived from the
        /// polling thread.
        /// </summary>
        public event ConnectEventHandler Connect;
        public event ConnectedEventHandler Connected;
        public event DisconnectedEventHandler Disconnected;
        public event DisconnectedEventHandler ForciblyDisconnected;
        public event DataReceivedEventHandler DataReceived;
        public event ErrorEventHandler Error;
        public event EventHandler ConnectionLost;
        public event EventHandler ConnectionRecovered;

        /// <summary>
        /// Gets called, if data is available on the serial interface
        /// </summary>
        protected virtual void OnDataReceived()
        {
            // Called synchronously on the polling thread, so polling pauses until every handler
            // returns.
            if (DataReceived != null)
                DataReceived(this);
        }
        #endregion
        #region Methods of ICommunication
        /// <summary>
        /// MemberwiseClone is a shallow copy. The clone shares the same handle value, open flag,
        /// thread reference, frame arrays and event subscribers as the original.
        /// </summary>
        public ICommunication Clone()
        {
            // Copy all properties
            return (Device)this.MemberwiseClone();
        }
        #endregion
        #region Class methods

        #region Device control methods
        /// <summary>
        /// Calls FT_CyclePort on the open handle and returns its status.
        /// </summary>
        public UInt32 RestartPort()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_CyclePort(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        /// <summary>
        /// Used by ReOpen, which treats only FT_OK as success.
        /// </summary>
        public UInt32 ResetPort()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_ResetPort(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        /// <summary>
        /// This will restart the transfers from the device.
        /// This will only work correctly if primarily StopInTask() has been called.
        /// </summary>
        /// <returns></returns>
        public UInt32 RestartInTask()
        {
            // If input is already active, FT_OK is returned without any native call.
            UInt32 _return;

            if (_isOpen)
            {
                // Check if device is really inactive before we restart it
                if (!_isInputActive)
                {
                    _return = FT_RestartInTask(_deviceHandle);

                    // If restarting works, set the flag back
                    if (_return == FT_OK)
                        _isInputActive = true;

                }
                else
                    _return = FT_OK;
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        /// <summary>
        /// This will stop all transfers from the device
        /// </summary>
        /// <returns></returns>
        public UInt32 StopInTask()
        {
            UInt32 _return;

            if (_isOpen)
            {
                // The flag is cleared only when the native stop succeeds, so a failed stop leaves
                // RestartInTask willing to return FT_OK without calling the library.
                _return = FT_StopInTask(_deviceHandle);

                if (_return == FT_OK)
                    _isInputActive = false;
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 SetResetPipeRetryCount(UInt32 retryCount)
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_SetResetPipeRetryCount(_deviceHandle, retryCount);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        /// <summary>
        /// A null deviceInfo is replaced with a new USBDeviceInfo, which reaches the caller through
        /// the ref argument.
        /// </summary>
        public UInt32 GetDeviceInfo(ref USBDeviceInfo deviceInfo)
        {
            UInt32 _return;
            UInt32 _deviceType = 0;
            UInt32 _deviceId = 0;

            if (_isOpen)
            {
                if (deviceInfo == null)
                    deviceInfo = new USBDeviceInfo();

                _return = FT_GetDeviceInfo(_deviceHandle, ref _deviceType, ref _deviceId, deviceInfo.SerialNumberBytes, deviceInfo.DescriptionBytes, deviceInfo.Dummy);

                // These are copied whatever status the native call returned, so on failure Type
                // and ID hold whatever the library left in the locals, starting from 0.
                deviceInfo.Type = _deviceType;
                deviceInfo.ID = _deviceId;
                deviceInfo.FTHandle = _deviceHandle;
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 GetStatus(ref UInt32 dataCountIncomming, ref UInt32 dataCountOutgoing, ref UInt32 eventStatus)
        {
            UInt32 _return;

            if (_isOpen)
            {
                // Incoming and outgoing queue counts and the event status are written straight
                // into the caller's variables; the polling thread relies on this call.
                _return = FT_GetStatus(_deviceHandle, ref dataCountIncomming, ref dataCountOutgoing, ref eventStatus);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;

        }


        /// <summary>
        /// This sets the break condition for the device.
        /// After this method is called this device will asynchronously stop it's device.
        /// Call StopInTask() after this method, this will wait until break was set.
        /// </summary>
        /// <returns></returns>
        public UInt32 SetBreakOn()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_SetBreakOn(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 SetBreakOff()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_SetBreakOff(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;

        }
        /// <summary>
        /// When closed, dataCount is left untouched, which is why BytesToRead returns 0 in that
        /// case.
        /// </summary>
        public UInt32 GetDataCountInRxBuffer(ref UInt32 dataCount)
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_GetQueueStatus(_deviceHandle, ref dataCount);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 Purge(bool purgeIncomming, bool purgeOutgoing)
        {
            UInt32 _return;
            UInt32 _purgeMask = 0;

            if (_isOpen)
            {
                // The RX bit is assigned and the TX bit OR'ed on, so both flags give 1 | 2 = 3;
                // neither flag still calls FT_Purge, with a mask of 0.
                if (purgeIncomming)
                    _purgeMask = FT_PURGE_RX;

                if (purgeOutgoing)
                    _purgeMask = _purgeMask | FT_PURGE_TX;

                _return = FT_Purge(_deviceHandle, _purgeMask);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 SetChars(Byte eventChar, Byte eventCharEnd, Byte errorChar, Byte errorCharEnd)
        {
            UInt32 _return;

            if (_isOpen)
            {
                // The four characters are passed through unchecked, unlike the flow-control and
                // data-format setters.
                _return = FT_SetChars(_deviceHandle, eventChar, eventCharEnd, errorChar, errorCharEnd);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 GetModemStatus(ref UInt32 modemStatus)
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_GetModemStatus(_deviceHandle, ref modemStatus);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        /// <summary>
        /// ClearRts, SetRts, ClearDtr and SetDtr each make a single native call on the open handle
        /// and return its status.
        /// </summary>
        public UInt32 ClearRts()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_ClrRts(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 SetRts()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_SetRts(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 ClearDtr()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_ClrDtr(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 SetDtr()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_SetDtr(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;

        }
        public UInt32 SetFlowControl(UInt16 flowControl, Byte xOn, Byte xOff)
        {
            UInt32 _return;

            if (_isOpen)
            {
                // Invalid values are replaced, not rejected, so the call still goes to the device
                // and can return FT_OK for settings other than those requested.
                if ((flowControl != FT_FLOW_NONE) && (flowControl != FT_FLOW_RTS_CTS) && (flowControl != FT_FLOW_DTR_DSR) && (flowControl != FT_FLOW_XON_XOFF))
                    flowControl = FT_FLOW_NONE;

                // Example: xOn 0x20 is neither 0x11 nor 0, so 0 is sent.
                if ((xOn != FT_XON_CHAR) && (xOn != 0))
                    xOn = 0;

                if ((xOff != FT_XOFF_CHAR) && (xOff != 0))
                    xOff = 0;

                _return = FT_SetFlowControl(_deviceHandle, flowControl, xOn, xOff);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 SetDataFormat(Byte dataBits, Byte stopBits, Byte parity)
        {
            UInt32 _return;

            if (_isOpen)
            {
                // Same replace-not-reject rule as SetFlowControl: a dataBits of 9 is sent as 8.
                if ((dataBits != FT_BITS_5) && (dataBits != FT_BITS_6) && (dataBits != FT_BITS_7) && (dataBits != FT_BITS_8))
                    dataBits = FT_BITS_8;

                if ((stopBits != FT_STOP_BITS_1) && (stopBits != FT_STOP_BITS_1_5) && (stopBits != FT_STOP_BITS_2))
                    stopBits = FT_STOP_BITS_1;

                if ((parity != FT_PARITY_EVEN) && (parity != FT_PARITY_MARK) && (parity != FT_PARITY_NONE) && (parity != FT_PARITY_ODD) && (parity != FT_PARITY_SPACE))
                    parity = FT_PARITY_NONE;

                _return = FT_SetDataCharacteristics(_deviceHandle, dataBits, stopBits, parity);

            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 SetBaudRate(UInt32 baudRate)
        {
            UInt32 _return;

            if (_isOpen)
            {
                // Unlike the BaudRate property, this method talks to the device directly and does
                // not update _baudRate.
                switch (baudRate)
                {
                    case FT_BAUD_300:
                    case FT_BAUD_600:
                    case FT_BAUD_1200:
                    case FT_BAUD_2400:
                    case FT_BAUD_4800:
                    case FT_BAUD_9600:
                    case FT_BAUD_14400:
                    case FT_BAUD_19200:
                    case FT_BAUD_38400:
                    case FT_BAUD_57600:
                    case FT_BAUD_115200:
                    case FT_BAUD_230400:
                    case FT_BAUD_460800:
                    case FT_BAUD_921600:
                        _return = FT_SetBaudRate(_deviceHandle, baudRate);
                        break;
                    default:
                        // Any unlisted value is cast to 16 bits and sent to FT_SetDivisor as a
                        // divisor; an exception thrown by the native call is turned into
                        // FT_OTHER_ERROR.
                        try
                        {
                            _return = FT_SetDivisor(_deviceHandle, (UInt16)baudRate);
                        }
                        catch
                        {
                            _return = FT_OTHER_ERROR;
                        }
                        break;
                }
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;

        }
        /// <summary>
        /// Initialize calls this first, so it runs before any of the stored settings are reapplied.
        /// </summary>
        public UInt32 Reset()
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_ResetDevice(_deviceHandle);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;

        }
        /// <summary>
        /// bytesToWrite is passed through unchecked; callers keep it within data.Length, as the
        /// other Write overloads do by passing the array length.
        /// </summary>
        public UInt32 Write(UInt32 bytesToWrite, Byte[] data, ref UInt32 bytesWritten)
        {
            UInt32 _return;

            if (_isOpen)
            {
                _return = FT_Write(_deviceHandle, data, bytesToWrite, ref bytesWritten);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 Write(string dataString, ref UInt32 charsWritten)
        {
            UInt32 _return;

            if (_isOpen)
            {
                // The string is converted to bytes and the count of bytes, not characters, is what
                // ends up in charsWritten.
                Byte[] _data = Functions.GetByteArrayFromAsciiString(dataString, false);

                _return = Write(Convert.ToUInt32(_data.Length), _data, ref charsWritten);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 ReadEEProm(UInt32 dataToRead, Byte[] data, ref UInt32 dataRead)
        {
            UInt32 _return = FT_OTHER_ERROR;

            if (_isOpen)
            {
                // A null array or one shorter than dataToRead gives FT_OTHER_ERROR with no native
                // call.
                if (data != null)
                    if (data.Length >= dataToRead)
                        _return = FT_EE_UARead(_deviceHandle, data, dataToRead, ref dataRead);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 WriteEEProm(UInt32 dataToWrite, Byte[] data)
        {
            UInt32 _return = FT_OTHER_ERROR;

            if (_isOpen)
            {
                // Same length check as ReadEEProm: data must be non-null and at least dataToWrite
                // long, otherwise FT_OTHER_ERROR is returned.
                if (data != null)
                    if (data.Length >= dataToWrite)
                        _return = FT_EE_UAWrite(_deviceHandle, data, dataToWrite);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public UInt32 Read(UInt32 bytesToRead, ref Byte[] data, ref UInt32 bytesRead)
        {
            // The result is the status of the last FT_Read call, or FT_NOT_ENOUGH_DATA_READ if
            // that call was OK but fewer bytes arrived. With bytesToRead 0, or a bytesRead already
            // at the target, the loop never runs and FT_OTHER_ERROR is returned.
            UInt32 _return = FT_OTHER_ERROR;

            if (_isOpen)
            {
                // bytesRead is not reset, so it is the offset where filling starts; data must be
                // non-null and at least bytesToRead long. The clock is checked only between calls,
                // so a blocking FT_Read can run past _readTimeout.
                DateTime _startTime = DateTime.Now;
                TimeSpan _diff = new TimeSpan();

                // Try to read as long as the timeout time passed
                while ((_diff.TotalMilliseconds < _readTimeout) && (bytesRead < bytesToRead))
                {
                    // Each call reads only what is still missing and adds it behind what came
                    // before.
                    Byte[] _chunk = new Byte[bytesToRead - bytesRead];
                    UInt32 _chunkRead = 0;
                    _return = FT_Read(_deviceHandle, _chunk, bytesToRead - bytesRead, ref _chunkRead);
                    // Example: bytesToRead 10, the first call returns 6, so bytes 0 to 5 are
                    // filled; the next chunk asks for 4 and is copied starting at index 6.
                    Array.Copy(_chunk, 0, data, bytesRead, _chunkRead);
                    bytesRead += _chunkRead;

                    // In error case wait some time
                    if (_return != FT_OK)
                        Thread.Sleep(50);
                    else
                        Thread.Sleep(0);

                    // Check time diff
                    _diff = DateTime.Now.Subtract(_startTime);
                }

                // Check if something went wrong
                if (_return == FT_OK)
                    if (bytesRead < bytesToRead)
                        _return = FT_NOT_ENOUGH_DATA_READ;
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        public bool Open()
        {
            // If the device is already open, true is returned without touching the library.
            if (!_isOpen)
            {
                UInt32 _return = FT_OK;

                // The first device, index 0, is opened. The open is tried up to three times, one
                // second apart. It stops at the first attempt that returns FT_OK.
                for (int i = 0; i < 3; i++)
                {
                    _return = FT_Open(0, ref _deviceHandle);

                    if (_return == FT_OK)
                        break;
                    else
                        Thread.Sleep(1000);
                }

                // A failed open after three tries is recorded as the last error and raises Error;
                // the method still just returns false.
                if (Succeeded(_return))
                {
                    _isOpen = true;
                    this.Initialize();

                    _calledOpenCommand = OpenCommandType.Open;
                }
            }

            return _isOpen;
        }
        public UInt32 Open(string deviceID, bool openByDescription, uint baudRate)
        {
            // Returns FT_OK at once when already open, so the return value alone does not show
            // whether this call opened anything.
            UInt32 _return = FT_OK;

            // Already open?
            if (!_isOpen)
            {
                // Get ID of device to open as byte array
                Byte[] _deviceId = Functions.GetByteArrayFromAsciiString(deviceID, true);

                // Open retry loop
                for (int i = 0; i < 5; i++)
                {
                    // Five attempts, one second apart, so a missing device blocks the caller for
                    // about five seconds.
                    if (openByDescription)
                        _return = FT_OpenEx(_deviceId, FT_OPEN_BY_DESCRIPTION, ref _deviceHandle);
                    else
                        _return = FT_OpenEx(_deviceId, FT_OPEN_BY_SERIAL_NUMBER, ref _deviceHandle);

                    if (_return == FT_OK)
                        break;
                    else
                        Thread.Sleep(1000);
                }

                // Has baudrate been set?
                if (baudRate != 0)
                    this.BaudRate = baudRate;

                // Any other error as FT_DEVICE_NOT_FOUND?
                if (Succeeded(_return))
                {
                    // The baud rate was stored through BaudRate just above, whether or not the
                    // open succeeded, so Initialize applies it now. An unlisted rate was dropped
                    // by the setter, and the previous rate is used instead.
                    _isOpen = true;
                    Initialize();

                    this._calledOpenCommand = OpenCommandType.OpenByIdAndDescriptionAndBoudrate;
                    this._openCommandParameters = new object[] { deviceID, openByDescription, baudRate };
                }
            }

            return _return;
        }
        public UInt32 Open(string deviceID, bool openByDescription)
        {
            // Passing 0 as the rate keeps the currently stored BaudRate.
            return this.Open(deviceID, openByDescription, 0);
        }
        public UInt32 Open(byte deviceIndex)
        {
            // Returns FT_OK at once if already open; otherwise it tries FT_Open by index up to
            // five times, one second apart.
            UInt32 _return = FT_OK;

            // Already open?
            if (_isOpen)
                return _return;

            // Open retry loop
            for (int i = 0; i < 5; i++)
            {
                _return = FT_Open(deviceIndex, ref _deviceHandle);

                if (_return == FT_OK)
                    break;
                else
                    Thread.Sleep(1000);
            }

            // Any other error as FT_DEVICE_NOT_FOUND?
            if (Succeeded(_return))
            {
                _isOpen = true;
                Initialize();

                this._calledOpenCommand = OpenCommandType.OpenByIndex;
                this._openCommandParameters = new object[] { deviceIndex };
            }

            return _return;
        }

        /// <summary>
        /// Closes the USB connection.
        /// </summary>
        /// <returns>Returns true on success, otherwise false.</returns>
        public bool Close()
        {
            // The device is removed from DeviceNotificationService even if the close failed or the
            // device was not open.
            bool success = this.CloseInternal();

            DeviceNotificationService.RemoveDevice(this);

            return success;
        }

        /// <summary>
        /// Closes the USB connection.
        /// This method is only supposed to be used, if the USB connection
        /// has been lost because of USB device removal.
        /// </summary>
        public void CloseBecauseOfConnectionLost()
        {
            // Unlike Close, this keeps the registration with DeviceNotificationService, so
            // NotifyUsbDeviceAdded can still reach this instance.
            this.CloseInternal();
        }

        /// <summary>
        /// Closes the USB connection.
        /// </summary>
        /// <returns>Returns true on success, otherwise false.</returns>
        private bool CloseInternal()
        {
            bool _success = false;

            if (_isOpen)
            {
                _isOpen = false;
                // IsOpen is cleared before the join because the polling thread loops only while it
                // is true. Clearing it afterwards would make the join wait forever. The thread
                // exists whenever the device is open, because every successful open runs
                // Initialize. A close from a DataReceived handler runs on that thread, which ends
                // on its own once the handler returns.
                if (_incomingDataCheckingThread != Thread.CurrentThread)
                    _incomingDataCheckingThread.Join();
                // _isOpen stays false even if FT_Close fails; that failure is recorded by
                // Succeeded and Disconnected is not raised.
                _success = Succeeded(FT_Close(_deviceHandle));
                if (_success)
                    this.OnDisconnected();
            }

            return _success;
        }

        /// <summary>
        /// To be called, when an USB device has been removed.
        /// </summary>
        public void NotifyUsbDeviceRemoved()
        {
            // Order of events: Disconnected, if the close succeeded, then ForciblyDisconnected,
            // then ConnectionLost.
            this.CloseInternal();
            this.OnForciblyDisconnected();
            if (this.ConnectionLost != null)
                this.ConnectionLost(this, EventArgs.Empty);
        }

        /// <summary>
        /// To be called, when an USB device has been added.
        /// </summary>
        public void NotifyUsbDeviceAdded()
        {
            // Only raises the event; reopening is left to the subscribers.
            if (this.ConnectionRecovered != null)
                this.ConnectionRecovered(this, EventArgs.Empty);
        }

        public bool ReOpen()
        {
            // Resets the port on the existing handle and does not go through an Open overload or
            // Initialize, so the polling thread and settings are not reapplied.
            return this.ResetPort() == FT_OK;
        }

        public bool Write(string dataString)
        {
            bool _success = false;
            UInt32 _charsWritten = 0;

            try
            {
                if (IsOpen)
                {
                    // An empty string returns false with nothing written; any exception is
                    // swallowed and also reported as false.
                    if (dataString != "")
                        _success = Succeeded(this.Write(dataString, ref _charsWritten));
                }
            }
            catch
            { }

            return _success;
        }
        public bool Write(byte[] dataBytes)
        {
            bool _success = false;
            UInt32 _bytesWritten = 0;

            try
            {
                // Null or empty arrays return false without a native call.
                if ((dataBytes != null) && (dataBytes.Length > 0))
                {
                    if (IsOpen)
                    {
                        _success = Succeeded(this.Write(Convert.ToUInt32(dataBytes.Length), dataBytes, ref _bytesWritten));
                    }
                }
            }
            catch
            { }

            return _success;
        }
        public bool ReadByte(out byte buffer)
        {
            bool _success = false;
            byte[] _buffer = new byte[1];
            UInt32 _bytesRead = 0;

            buffer = 0;

            try
            {
                if (IsOpen)
                {
                    // Blocks for up to ReadTimeout waiting for one byte; on failure buffer stays
                    // 0.
                    if (Succeeded(this.Read(1, ref _buffer, ref _bytesRead)))
                    {
                        buffer = _buffer[0];
                        _success = true;
                    }
                }
            }
            catch
            { }

            return _success;
        }
        public bool ReadBytes(out byte[] buffer)
        {
            bool _success = false;
            UInt32 _bytesRead = 0;

            buffer = null;

            try
            {
                if (IsOpen)
                {
                    // The buffer is sized from the queue count at this moment. With nothing queued
                    // it has length 0, Read returns FT_OTHER_ERROR, and the method returns false
                    // with an empty array and raises Error.
                    buffer = new byte[this.BytesToRead];

                    if (Succeeded(this.Read(Convert.ToUInt32(buffer.Length), ref buffer, ref _bytesRead)))
                        _success = true;
                }
            }
            catch
            { }

            return _success;
        }
        public bool ReadString(out string buffer)
        {
            bool _success = false;
            byte[] _buffer = null;

            buffer = "";

            try
            {
                if (this.ReadBytes(out _buffer))
                {
                    // Decodes with UTF-8.
                    buffer = Encoding.UTF8.GetString(_buffer);
                    _success = true;
                }
            }
            catch
            { }

            return _success;
        }
        public bool ReadString(out string buffer, bool checkFrame)
        {
            bool _success = false;

            // With StartOfFrame "<" and EndOfFrame ">" encoded as UTF-8, the text "<ok>" passes
            // and "ok>" fails. With checkFrame false, any successful read passes. On failure
            // buffer keeps whatever the inner ReadString set.
            buffer = "";

            try
            {
                // The frame bytes are decoded as UTF-8, as the text is.
                if (this.ReadString(out buffer))
                    _success = !checkFrame || (buffer.StartsWith(Encoding.UTF8.GetString(this.StartOfFrame), StringComparison.Ordinal) && buffer.EndsWith(Encoding.UTF8.GetString(this.EndOfFrame), StringComparison.Ordinal));
            }
            catch
            { }

            return _success;
        }
        public bool ClearInBuffer()
        {
            bool _success = false;

            try
            {
                if (IsOpen)
                {
                    // Purges only the receive queue and returns true only for FT_OK.
                    _success = this.Purge(true, false) == FT_OK;
                }

            }
            catch
            { }

            return _success;
        }
        public void ClearOutBuffer()
        {
            try
            {
                if (IsOpen)
                {
                    // Purges only the transmit queue; the status is discarded.
                    this.Purge(false, true);
                }

            }
            catch
            { }
        }
        public CommunicationError GetLastError()
        {
            // Null until a call has failed.
            return _lastError;
        }
        #endregion

        /// <summary>
        /// Records a failing D2XX status of an open, close, read or write for GetLastError and
        /// raises Error with it. Returns true for FT_OK.
        /// </summary>
        private bool Succeeded(UInt32 status)
        {
            if (status != FT_OK)
            {
                // The status number becomes the error code; for example status 2
                // (FT_DEVICE_NOT_FOUND) gives code 2 with message "D2XX status 2".
                _lastError = new CommunicationError(Convert.ToInt32(status), "D2XX status " + status);
                this.OnError(_lastError);
            }
            return status == FT_OK;
        }

        private void OnConnect(object client, ref bool accept)
        {
            // Called by Initialize with a null client.
            if (Connect != null)
                Connect(this, client, ref accept);
        }

        private void OnConnected()
        {
            if (Connected != null)
                Connected(this);
        }

        private void OnDisconnected()
        {
            if (Disconnected != null)
                Disconnected(this, EventArgs.Empty);
        }

        private void OnForciblyDisconnected()
        {
            if (ForciblyDisconnected != null)
                ForciblyDisconnected(this, EventArgs.Empty);
        }

        private void OnError(CommunicationError error)
        {
            if (Error != null)
                Error(this, error);
        }

        private UInt32 SetTimeouts(UInt32 readTimeout, UInt32 writeTimeout)
        {
            UInt32 _return;

            if (_isOpen)
            {
                // While closed this returns FT_DEVICE_NOT_OPENED, which both timeout property
                // setters ignore.
                _return = FT_SetTimeouts(_deviceHandle, readTimeout, writeTimeout);
            }
            else
            {
                _return = FT_DEVICE_NOT_OPENED;
            }

            return _return;
        }
        /// <summary>
        /// Sets the serial port to default settings.
        /// </summary>
        private void Initialize()
        {
            // Order matters. The device is reset first, then timeouts, baud rate, data format and
            // flow control are applied on top. The result is the stored timeouts and rate, 8N1 and
            // no flow control.
            this.Reset();

            // The status of each setup call is discarded, so a failed setting does not stop the
            // open.
            this.SetTimeouts(_readTimeout, _writeTimeout);
            this.SetBaudRate(_baudRate);
            this.SetDataFormat(FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
            // With FT_FLOW_NONE the XON and XOFF characters are still passed and pass the checks
            // in SetFlowControl unchanged.
            this.SetFlowControl(FT_FLOW_NONE, FT_XON_CHAR, FT_XOFF_CHAR);

            if (_incomingDataCheckingThread != null)
            {
                // A thread left from an earlier open is aborted, and a fixed 200 ms pause is used
                // instead of a join.
                _incomingDataCheckingThread.Abort();
                _incomingDataCheckingThread = null;

                // Wait for thread to join
                Thread.Sleep(200);
            }

            if (_incomingDataCheckingThread == null)
            {
                _incomingDataCheckingThread = new Thread(new ThreadStart(CheckForIncomingData));
                // A background thread does not keep the process alive on exit.
                _incomingDataCheckingThread.IsBackground = true;
                _incomingDataCheckingThread.Start();
            }

            // Registration happens on every successful open; Close removes it again.
            DeviceNotificationService.AddDevice(this);

            bool accept = true;
            // Connect is raised before Connected, both on the thread that called Open.
            this.OnConnect(null, ref accept);
            this.OnConnected();
        }

        void CheckForIncomingData()
        {
            UInt32 _incomingBufferCount = 0;
            UInt32 _outgoingBufferCount = 0;
            UInt32 _eventStatus = 0;
            UInt32 _lastBufferCount = 0;

            try
            {
                // The loop ends only when _isOpen is cleared; exceptions other than the abort,
                // including any thrown by a DataReceived handler, are not caught here.
                while (this._isOpen)
                {
                    // A failed status check, including FT_DEVICE_NOT_OPENED once a close has
                    // begun, backs off for 50 ms instead of 5.
                    if (this.GetStatus(ref _incomingBufferCount, ref _outgoingBufferCount, ref _eventStatus) == FT_OK)
                    {
                        // An event fires only when the receive count grows since the last poll and
                        // reaches ReceivedBytesThreshold. Example: a poll sees 10 bytes after a
                        // previous 10, so no event. The reader then drains to 4, still no event,
                        // and 4 is stored. A later poll sees 6, so the event fires.
                        if (_incomingBufferCount > _lastBufferCount && _incomingBufferCount >= _receiveBytesThreshold)
                            this.OnDataReceived();

                        // The count is stored whether or not the event fired, so the next poll
                        // compares against the latest value.
                        _lastBufferCount = _incomingBufferCount;

                        // Polls about every 5 ms while status checks succeed.
                        Thread.Sleep(5);
                    }
                    else
                        Thread.Sleep(50);
                }
            }
            catch (ThreadAbortException)
            {
            }
        }
        #endregion

    }
}
