/*
 * Exposes a serial port through ISerialClient and ICommunication. The line settings are held in
 * fields that Open copies onto a SafeSerialPort each time it runs, while ReadTimeout, WriteTimeout
 * and EncodingFormat go to the current port at once. Close unhooks, closes and disposes that port
 * and sets the field to null, and the next Open builds a new one. Reads and writes return false
 * instead of throwing, and ReportError logs the cause, keeps it for GetLastError and raises Error.
 * The _disconnectedSent flag links OnConnect, OnConnected, OnDisconnected and the IsOpen getter,
 * so a lost port raises Disconnected once.
 */
using System;
using System.Text;
using System.IO.Ports;
using LORRIVEX.Logging;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

namespace LORRIVEX.Comms.Serial
{
	/// <summary>
	/// Serial communication class
	/// </summary>
	public class Serial_Client : ISerialClient, ICommunication
	{
		#region Constants

        /// <summary>
        /// Default communication timeout of 2000 ms
        /// </summary>
        public const int DefaultReadTimeout = 2000;

        /// <summary>
        /// Default communication timeout of 2000 ms
        /// </summary>
        public const int DefaultWriteTimeout = 2000;

		#endregion

		#region Public Events

		public event ConnectEventHandler Connect;
		public event ConnectedEventHandler Connected;
		public event DisconnectedEventHandler Disconnected;
        public event DisconnectedEventHandler ForciblyDisconnected;
		public event DataReceivedEventHandler DataReceived;
		public event ErrorEventHandler Error;

		#endregion

		#region Private Fields

		/// <summary>
		/// Created with its own Container, from which SafeSerialPort.Dispose removes it. Close sets
		/// this field to null and Open replaces it with a fresh port.
		/// </summary>
		private SafeSerialPort _serialPort = new SafeSerialPort(new Container());
		private EncodingFormat _encodingFormat = EncodingFormat.UTF8;
		private int _receiveBytesThreshold = 0;
		private byte[] _startOfFrame = null;
		private byte[] _endOfFrame = null;
		private CommunicationError _lastError = null;

		private uint _portNumber = 1;
		private int _baudRate = 115200;
		private int _dataBits = 8;
		private bool _dtrEnable = false;
		private Handshake _handshake = Handshake.None;
		private string _newLine = Environment.NewLine;
		private Parity _parity = Parity.None;
		private int _readBufferSize = 4096;
		private int _writeBufferSize = 2048;
		private bool _rtsEnable = false;
		private StopBits _stopBits = StopBits.One;

        /// <summary>
        /// Starts true, so polling IsOpen on a client that was never opened raises no Disconnected.
        /// OnConnect and OnConnected clear it and OnDisconnected sets it again.
        /// </summary>
        private bool _disconnectedSent = true;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Like the other line settings below, this is only stored here and reaches the port in
        /// Open, so a change made while open takes effect on the next Open or ReOpen.
        /// </summary>
        public StopBits StopBits
        {
            get { return _stopBits; }
            set { _stopBits = value; }
        }

        public bool RTSEnable
        {
            get { return _rtsEnable; }
            set { _rtsEnable = value; }
        }

        public int WriteBufferSize
        {
            get { return _writeBufferSize; }
            set { _writeBufferSize = value; }
        }

        public int ReadBufferSize
        {
            get { return _readBufferSize; }
            set { _readBufferSize = value; }
        }

        public Parity Parity
        {
            get { return _parity; }
            set { _parity = value; }
        }

        public string NewLine
        {
            get { return _newLine; }
            set { _newLine = value; }
        }

        public Handshake Handshake
        {
            get { return _handshake; }
            set { _handshake = value; }
        }

        public bool DTREnable
        {
            get { return _dtrEnable; }
            set { _dtrEnable = value; }
        }

        public int DataBits
        {
            get
            {
                return _dataBits;
            }
            set
            {
                // Accepts 1 through 8; any other value throws and the previous setting stays.
                if (value >0 && value < 9)
                {
                    _dataBits = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("The given DataBits value is not valid.");
                }
            }
        }

        public int BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                // Only these seven rates are accepted; anything else throws and keeps the previous
                // rate. CustomBaudRate writes the same field with no check.
                switch (value)
                {
                    case 115200:
                        _baudRate = value;
                        break;
                    case 57600:
                        _baudRate = value;
                        break;
                    case 38400:
                        _baudRate = value;
                        break;
                    case 19200:
                        _baudRate = value;
                        break;
                    case 9600:
                        _baudRate = value;
                        break;
                    case 4800:
                        _baudRate = value;
                        break;
                    case 2400:
                        _baudRate = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("The given BaudRate value is not valid.");
                }
            }
        }

        public int CustomBaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                _baudRate = value;
            }
        }

        public uint PortNumber
        {
            get
            {
                return _portNumber;
            }
            set
            {
                _portNumber = value;
            }
        }

        /// <summary>
        /// The getter has a side effect. When a port object exists but reports closed, and no
        /// Disconnected has been raised since the last connect, it raises Disconnected. Every read,
        /// write and clear below checks IsOpen, so the first of them after the port closes raises
        /// the event, and later ones do not because OnDisconnected sets the flag. With no port
        /// object it returns false and raises nothing.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                bool isOpen = false;
                if (_serialPort != null)
                {
                    isOpen = _serialPort.IsOpen;
                    if (!isOpen && !_disconnectedSent)
                        OnDisconnected();
                }
                return isOpen;
            }
        }

        public int BytesToRead
        {
            get
            {
                int bytesToRead = 0;
                if (_serialPort != null)
                {
                    bytesToRead = _serialPort.BytesToRead;
                }
                return bytesToRead;
            }
        }

        /// <summary>
        /// Has no effect: the getter always gives 0 and the setter discards the value.
        /// </summary>
        public int OpenTimeout
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Goes straight to the current port. When _serialPort is null, as after Close, the getter
        /// gives 0 and the setter does nothing; WriteTimeout below works the same way.
        /// </summary>
        public int ReadTimeout
        {
            get
            {
                int readTimeout = 0;
                if (_serialPort != null)
                {
                    readTimeout = _serialPort.ReadTimeout;
                }
                return readTimeout;
            }
            set 
            {
                if(_serialPort != null)
                {
                    _serialPort.ReadTimeout = value;
                }
            }
        }

        public int WriteTimeout
        {
            get
            {
                int writeTimeout = 0;
                if (_serialPort != null)
                {
                    writeTimeout = _serialPort.WriteTimeout;
                }
                return writeTimeout;
            }
            set
            {
                if (_serialPort != null)
                {
                    _serialPort.WriteTimeout = value;
                }
            }
        }

        /// <summary>
        /// Stored even when no port exists, and Open reapplies it to each new port by assigning the
        /// property to itself.
        /// </summary>
        public EncodingFormat EncodingFormat
        {
            get { return _encodingFormat; }
            set
            {
                _encodingFormat = value;
                if (_serialPort != null)
                {
                    // ASCII, Unicode, UTF32 and UTF7 map to the matching System.Text encodings;
                    // every other value, UTF8 included, gives UTF8.
                    switch (_encodingFormat)
                    {
                        case EncodingFormat.ASCII:
                            _serialPort.Encoding = Encoding.ASCII;
                            break;
                        case EncodingFormat.Unicode:
                            _serialPort.Encoding = Encoding.Unicode;
                            break;
                        case EncodingFormat.UTF32:
                            _serialPort.Encoding = Encoding.UTF32;
                            break;
                        case EncodingFormat.UTF7:
                            _serialPort.Encoding = Encoding.UTF7;
                            break;
                        default:
                            _serialPort.Encoding = Encoding.UTF8;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Zero or negative values are logged and ignored, so the field keeps its value. At its
        /// initial 0, Open leaves the port's own threshold in place.
        /// </summary>
        public int ReceivedBytesThreshold
        {
            get
            {
                return _receiveBytesThreshold;
            }
            set
            {
                if (value > 0)
                {
                    _receiveBytesThreshold = value;
                }
                else
                {
                    ApplicationLogger.LogDebug("Invalid ReceivedBytesThreshold value was ignored.");
                }
            }
        }

        /// <summary>
        /// Returns an empty array rather than null, so ReadString can decode it without a null
        /// check. Decoded, it is "", which every string starts with, so an unset frame always
        /// passes the check; EndOfFrame works the same way.
        /// </summary>
        public byte[] StartOfFrame
        {
            get
            {
                if (_startOfFrame != null)
                {
                    return _startOfFrame;
                }
                else
                {
                    return new byte[0];
                }
            }
            set
            {
                _startOfFrame = value;
            }
        }

        public byte[] EndOfFrame
        {
            get
            {
                if (_endOfFrame != null)
                {
                    return _endOfFrame;
                }
                else
                {
                    return new byte[0];
                }
            }
            set
            {
                _endOfFrame = value;
            }
        }

        /// <summary>
        /// Port name and baud rate of the current port, for example "COM3 115200" for port 3 at the
        /// default rate; empty when no port exists.
        /// </summary>
        public string DisplayAddress
        {
            get
            {
                string displayAddress = string.Empty;
                if (_serialPort != null)
                {
                    displayAddress = _serialPort.PortName + " " + _serialPort.BaudRate;
                }
                return displayAddress;
            }
        }

        #endregion Public properties

        #region Private Methods

        protected virtual void OnConnect()
        {
            bool accept = true;
            _disconnectedSent = false;
            if (Connect != null)
            {
                // Raised with no second argument; OnConnect has already cleared _disconnectedSent,
                // so a later loss of the port is reported again.
                Connect(this, null, ref accept);
            }
        }

        protected virtual void OnConnected()
        {
            _disconnectedSent = false;
            if (Connected != null)
            {
                Connected(this);
            }
        }

        protected virtual void OnDisconnected()
        {
            // The flag is set before raising, so a handler that reads IsOpen on the closed port
            // does not raise Disconnected a second time.
            _disconnectedSent = true;
            if (Disconnected != null)
            {
                Disconnected(this, EventArgs.Empty);
            }
        }

        protected virtual void OnDataReceived()
        {
            if(DataReceived != null)
            {
                DataReceived(this);
            }
        }

        protected virtual void OnError(CommunicationError error)
        {
            if (Error != null)
            {
                Error(this, error);
            }
        }

        #endregion

        #region Exposed Methods

        /// <summary>
        /// Shallow copy: the clone shares the same SafeSerialPort and the same event subscribers.
        /// </summary>
        public ICommunication Clone()
        {
            // Close on one copy sets only its own _serialPort to null; the other copy keeps its
            // reference to the port that was closed and disposed.
            return (Serial_Client)this.MemberwiseClone();
        }

        public bool Open()
        {
            // Rebuilds the whole port state on every call and returns false rather than throwing.
            // Any exception, including one from the port's own Open, goes through ReportError.
            bool success = false;
            try
            {
                ApplicationLogger.LogDebug("Trying to open port COM"+ _portNumber);
                int storedReadTimeout = 0;
                int storedWriteTimeout = 0;
                if (_serialPort != null)
                {
                    // The timeouts are read before Close, because Close discards this port and the
                    // one created below starts with SerialPort defaults.
                    storedReadTimeout = _serialPort.ReadTimeout;
                    storedWriteTimeout = _serialPort.WriteTimeout;
                    if (_serialPort.IsOpen)
                    {
                        ApplicationLogger.LogDebug("Port already open...will close.");
                        // Close raises Disconnected and sets _serialPort to null, so in this case
                        // the code below always builds a new port.
                        Close();
                    }
                }

                if (_serialPort == null)
                {
                    _serialPort = new SafeSerialPort(new Container());
                }

                // The number becomes the port name; for example, 3 gives "COM3".
                _serialPort.PortName = "COM" + _portNumber;
                _serialPort.BaudRate = _baudRate;
                _serialPort.DataBits = _dataBits;
                _serialPort.DtrEnable = _dtrEnable;
                _serialPort.Handshake = _handshake;
                _serialPort.NewLine = _newLine;
                _serialPort.Parity = _parity;
                _serialPort.ReadBufferSize = _readBufferSize;
                _serialPort.RtsEnable = _rtsEnable;
                _serialPort.StopBits = _stopBits;
                _serialPort.WriteBufferSize = _writeBufferSize;
                // Only a positive stored threshold is pushed to the port.
                if (_receiveBytesThreshold > 0)
                {
                    try
                    {
                        _serialPort.ReceivedBytesThreshold = _receiveBytesThreshold;
                    }
                    catch (NotImplementedException er)
                    {
                        // Mono's SerialPort does not take a threshold; it raises no DataReceived.
                        ApplicationLogger.LogError("", er);
                    }
                }

                // Removing before adding keeps exactly one subscription of each handler when Open
                // reuses a port that still has them, such as one whose earlier Open failed.
                // Removing a handler that is not attached does nothing.
                _serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                _serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(_serialPort_ErrorReceived);
                _serialPort.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                _serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(_serialPort_ErrorReceived);

                EncodingFormat = EncodingFormat;

                // Only positive stored values are carried over. SerialPort.InfiniteTimeout is -1,
                // so an infinite timeout leaves the new port at its own default.
                if (storedReadTimeout > 0)
                {
                    ReadTimeout = storedReadTimeout;
                }

                if (storedWriteTimeout > 0)
                {
                    WriteTimeout = storedWriteTimeout;
                }

                // Calls SafeSerialPort.Open, which logs and rethrows a failure, so the catch below
                // reports it and returns false.
                _serialPort.Open();

                if (_serialPort.IsOpen)
                {
                    // Connect and then Connected are raised only when the port reports open.
                    OnConnect();
                    OnConnected();
                    success = true;
                }

                ApplicationLogger.LogDebug(string.Format("Port {0} open = {1}.", _portNumber, success));
            }
            catch (Exception er)
            {
                ReportError(er);
            }
            return success;
        }

        public bool ReOpen()
        {
            ApplicationLogger.LogDebug("Reopen requested.");
            // Open already closes an open port first, so reopening is the same call.
            return Open();
        }

        public bool Close()
        {
            // The result is true whenever no exception escapes, including when there was no port
            // to close. Failures of the port's Close or Dispose are only logged and do not change
            // the result.
            bool success = false;
            try
            {
                if (_serialPort != null)
                {
                    // Handlers are detached first, so no DataReceived or ErrorReceived events
                    // reach this client while the port shuts down.
                    _serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                    _serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(_serialPort_ErrorReceived);

                    // Close and Dispose sit in separate try blocks, so a failing Close does not
                    // skip Dispose.
                    try
                    {
                        _serialPort.Close();
                    }
                    catch (Exception er)
                    {
                        ApplicationLogger.LogError("Could not close SerialClient: ", er);
                    }

                    try
                    {
                        _serialPort.Dispose();
                    }
                    catch (Exception er)
                    {
                        ApplicationLogger.LogError("Could not dispose SerialClient: ", er);
                    }

                    _serialPort = null;
                    // Forces a full collection and waits 200 ms after dropping the port, before
                    // Disconnected is raised. A Disconnected handler that reopens, or Open's own
                    // call to Close, therefore builds the next port at least 200 ms after this one
                    // was released.
                    GC.Collect(GC.MaxGeneration);
                    Thread.Sleep(200);

                    // Raised only when a port existed. It sets _disconnectedSent, so IsOpen will
                    // not raise it again.
                    OnDisconnected();
                }
                success = true;
            }
            catch (Exception er)
            {
                ReportError(er);
            }
            ApplicationLogger.LogDebug(string.Format("Port {0} close.", _portNumber));
            return success;
        }

        public bool Write(string dataString)
        {
            bool success = false;
            try
            {
                if (IsOpen)
                {
                    // An empty string counts as a successful write with nothing sent. A closed
                    // port is reported through Error and returns false.
                    if (dataString != "")
                    {
                        _serialPort.Write(dataString);
                    }
                    success = true;
                }
                else
                {
                    ReportError(new InvalidOperationException("Tried to write to a closed port."));
                }
            }
            catch (System.IO.IOException e)
            {
                // An IO error is taken as a lost device and reported as a forcible disconnect.
                ReportError(e);
                OnForciblyDisconnected();
                OnDisconnected();
            }
            catch (Exception e)
            {
                ReportError(e);
            }
            return success;
        }

        public bool Write(byte[] dataBytes)
        {
            bool success = false;
            try
            {
                // Unlike Write(string), null or empty data is reported as an ArgumentException and
                // returns false. An IOException is reported like any other error, with no
                // disconnect events.
                if (dataBytes != null && dataBytes.Length > 0)
                {
                    if (IsOpen)
                    {
                        _serialPort.Write(dataBytes, 0, dataBytes.Length);
                        success = true;
                    }
                    else
                    {
                        ReportError(new InvalidOperationException("Tried to write to a closed port."));
                    }
                }
                else
                {
                    ReportError(new ArgumentException("No data to write."));
                }
            }
            catch (Exception er)
            {
                ReportError(er);
            }
            return success;
        }

        public bool ReadByte(out byte buffer)
        {
            bool success = false;
            buffer = 0;
            try
            {
                if(IsOpen)
                {
                    // SerialPort.ReadByte waits up to ReadTimeout for a byte. A timeout arrives
                    // here as an exception, is reported, and leaves buffer at 0 with a false
                    // result.
                    buffer = (byte)_serialPort.ReadByte();
                    success = true;
                }
                else
                {
                    ReportError(new InvalidOperationException("Tried to read from a closed port."));
                }
            }
            catch (Exception er)
            {
                ReportError(er);
            }
            return success;
        }

        public bool ReadBytes(out byte[] buffer)
        {
            // Reads exactly the number of bytes the port held when the call began, and returns
            // true when all of them arrived. With nothing buffered, or with a closed port, both
            // counts stay 0, so the result is true with an empty buffer.
            int bytesInPortBuffer = 0;
            int totalBytesRead = 0;
            int bytesReadThisTime = 0;
            Stopwatch readTimer = null;
            int timeout = ReadTimeout;
            // An infinite ReadTimeout is replaced by the 2000 ms default, so the loop below has a
            // finite limit.
            if (timeout == SerialPort.InfiniteTimeout) { timeout = DefaultReadTimeout; }
            try
            {
                buffer = new byte[0];
                if (IsOpen)
                {
                    // The count is taken once; bytes that arrive after this are left for the next
                    // read.
                    bytesInPortBuffer = BytesToRead;
                    buffer = new byte[bytesInPortBuffer];

                    // Use a Stopwatch instead of the ReadTimeout because when we use ReadTimeout and there is no
                    // data in the input buffer it will wait no matter what.  And we don't want it to wait the full
                    // timeout if there is no data in the buffer.
                    readTimer = new Stopwatch();
                    readTimer.Start();

                    // The timeout bounds the gap after the last read that returned data, not the
                    // whole call, because the timer restarts each time. Example: 10 bytes are
                    // reported and the default is 2000 ms. A first Read of 6 restarts the timer,
                    // and a second of 4 brings the total to 10, so the loop ends with true. If the
                    // timer passes 2000 ms while the total is still 6, the loop ends and the
                    // result is false.
                    while ((readTimer.ElapsedMilliseconds < timeout) && (totalBytesRead < bytesInPortBuffer))
                    {
                        bytesReadThisTime = _serialPort.Read(buffer, totalBytesRead, bytesInPortBuffer - totalBytesRead);
                        if (bytesReadThisTime > 0)
                        {
                            readTimer.Reset();
                            readTimer.Start();
                            totalBytesRead += bytesReadThisTime;
                        }
                    }
                }
                else
                {
                    ApplicationLogger.LogDebug("Tried to read from a closed port.");
                }
            }
            catch (Exception er)
            {
                // On failure the partly filled buffer is replaced by an empty one.
                buffer = new byte[0];
                ReportError(er);
            }

            return (totalBytesRead == bytesInPortBuffer);
        }

        public bool ReadString(out string buffer)
        {
            bool success = false;
            buffer = "";
            try
            {
                if (IsOpen)
                {
                    // ReadExisting returns whatever is buffered, decoded with the port's encoding,
                    // and may be empty; an empty read still returns true.
                    buffer = _serialPort.ReadExisting();
                    success = true;
                }
                else
                {
                    ReportError(new InvalidOperationException("Tried to read from a closed port."));
                }
            }
            catch (Exception er)
            {
                ReportError(er);
            }
            return success;
        }

        /// <summary>
        /// Reads as ReadString(out string); with checkFrame the text must also begin with
        /// StartOfFrame and end with EndOfFrame, both decoded in the port's encoding.
        /// </summary>
        public bool ReadString(out string buffer, bool checkFrame)
        {
            bool success = false;
            buffer = "";
            try
            {
                // A failed read was already reported by the overload called here. Failures in the
                // frame check are only logged, so they do not change GetLastError or raise Error.
                if (ReadString(out buffer))
                {
                    success = !checkFrame || (buffer.StartsWith(_serialPort.Encoding.GetString(StartOfFrame), StringComparison.Ordinal)
                        && buffer.EndsWith(_serialPort.Encoding.GetString(EndOfFrame), StringComparison.Ordinal));
                }
            }
            catch (Exception er)
            {
                ApplicationLogger.LogError("", er);
            }
            return success;
        }

        public bool ClearInBuffer()
        {
            bool success = false;
            try
            {
                // A closed port gives false but is only logged at debug level, not raised through
                // Error. ClearOutBuffer below does the same but returns nothing.
                if (IsOpen)
                {
                    _serialPort.DiscardInBuffer();
                    success = true;
                }
                else
                {
                    ApplicationLogger.LogDebug("Tried to clear a closed port.");
                }
            }
            catch (Exception er)
            {
                ApplicationLogger.LogError("", er);
            }
            return success;
        }

        public void ClearOutBuffer()
        {
            try
            {
                if (IsOpen)
                {
                    _serialPort.DiscardOutBuffer();
                }
                else
                {
                    ApplicationLogger.LogDebug("Tried to clear a closed port.");
                }
            }
            catch (Exception er)
            {
                ApplicationLogger.LogError("", er);
            }
        }

        /// <summary>
        /// The cause of the last failed open, close, read or write; null until one failed.
        /// </summary>
        public CommunicationError GetLastError()
        {
            return _lastError;
        }

        /// <summary>
        /// Logs the cause of a failed open, close, read or write, keeps it for GetLastError and
        /// raises Error with it.
        /// </summary>
        private void ReportError(Exception er)
        {
            ApplicationLogger.LogError("", er);
            // Keeps the exception's HResult and message as the error code and text.
            _lastError = new CommunicationError(er.HResult, er.Message);
            OnError(_lastError);
        }

        private void OnForciblyDisconnected()
        {
            // Raised only from Write(string), when the port throws an IOException.
            if (ForciblyDisconnected != null)
            {
                ForciblyDisconnected(this, EventArgs.Empty);
            }
        }

        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises DataReceived on a secondary thread, so DataReceived subscribers
            // run there rather than on the thread that opened the port.
            OnDataReceived();
        }

        private void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Port errors become a CommunicationError with code 1 and the SerialError name, such
            // as "Frame". They raise Error but do not change _lastError or write to the log.
            CommunicationError error = new CommunicationError(1, e.EventType.ToString());
            OnError(error);
        }

        #endregion Exposed Methods
    }
}
