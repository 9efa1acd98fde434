using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using LORRIVEX.Comms;
using LORRIVEX.Logging;

namespace LORRIVEX.Comms.TCPIP
{
    /// <summary>
    /// Base for TCP clients. Sends text or bytes and keeps received bytes in InBuffer until the
    /// caller removes them.
    /// </summary>
    public class TCP_BaseClient
    {
        #region P R O P E R T I E S

        /// <summary>
        /// An opaque caller value, not used by this class.
        /// </summary>
        public long Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }
            private object _threadLock = new object();
        private EncodingFormat _encodingFormat = EncodingFormat.UTF8;
        private long _tag = 0;

        #region P R O T E C T E D

        private TcpClient _tcpClient;

        //Buffer-Array for incomming chars
        private List<byte>  _inBuffer;
        // The TCP-Port number
        private int _port;
        private IPAddress _ipAddress;
      
        protected IPAddress IpAddresse
        {
            get
            {
                return _ipAddress;
            }

            set
            {
                _ipAddress = value;
            }
        }
        
      
        /// <summary>
        /// Values of zero or below are ignored and the previous port is kept.
        /// </summary>
        protected int PortNumber
        {
            get
            {
                return _port;
            }
            set
            {
                if (value > 0)
                {
                    _port = value;
                }
            }
        }

        // Buffer for incomming chars
        protected List<byte> InBuffer
        {
            get
            {
                return _inBuffer;
            }
            set
            {
                _inBuffer = value;
            }
        }


        // Lock for MultiThread Access
        protected object ThreadLock
        {
            get
            {
                return this._threadLock;
            }
            set
            {
                this._threadLock = value;
            }
        }
        protected TcpClient TCPClient
        {
            get
            {
                return _tcpClient;
            }

            set
            {
                _tcpClient = value;
            }
        }

        #endregion

        #endregion

        #region C O N S T R U C T O R

        public TCP_BaseClient()
        {
            _inBuffer = new List<byte>();
        }

        #endregion

        #region E V E N T S

        // Event to be triggered when data is received
        public event DataReceivedEventHandler DataReceived;

        #endregion

        #region P R O T E C T E D    M E T H O D S

        /// <summary>
        /// Converts a string to a byte array using the current encoding.
        /// </summary>
        /// <param name="outString"></param>
        /// <returns></returns>
        protected byte[] GetBytes(string outString)
        {
            // Stays null if conversion throws, or if the encoding format matches no case.
            byte[] byteString = null;
            try
            {
                switch (this._encodingFormat)
                {
                    case EncodingFormat.UTF7:
                        byteString = Encoding.UTF7.GetBytes(outString);
                        break;
                    case EncodingFormat.UTF8:
                        byteString = Encoding.UTF8.GetBytes(outString);
                        break;
                    case EncodingFormat.UTF32:
                        byteString = Encoding.UTF32.GetBytes(outString);
                        break;
                    case EncodingFormat.Unicode:
                        byteString = Encoding.Unicode.GetBytes(outString);
                        break;
                    case EncodingFormat.ASCII:
                        byteString = Encoding.ASCII.GetBytes(outString);
                        break;
                }//switch
            }
            catch(Exception ex)
            {
                ApplicationLogger.LogError("", ex);
            }
            return byteString;
        }

        /// <summary>
        ///  Converts a byte array to a string using the current encoding.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        protected string GetString(byte[] bytes)
        {
            // Returns an empty string rather than null when conversion fails or the format is not
            // handled.
            string outString = "";
            try
            {
                switch (this._encodingFormat)
                {
                    case EncodingFormat.Unicode:
                        outString = Encoding.Unicode.GetString(bytes);
                        break;
                    case EncodingFormat.UTF7:
                        outString = Encoding.UTF7.GetString(bytes);
                        break;
                    case EncodingFormat.UTF8:
                        outString = Encoding.UTF8.GetString(bytes);
                        break;
                    case EncodingFormat.UTF32:
                        outString = Encoding.UTF32.GetString(bytes);
                        break;
                    case EncodingFormat.ASCII:
                        outString = Encoding.ASCII.GetString(bytes);
                        break;
                }//switch
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("", ex);
            }
            return outString;
        }

        //Trigger a DataReceived Event
        protected void OnDataReceived()
        {
            // The handler receives only the sender and must read the buffer itself, for example
            // through GetInBufferAsString.
            if (this.DataReceived != null)
            {
                DataReceived(this);
            }
        }

        protected byte[] BufferToArray()
        {
            // Returns a copy, so callers can change the result without touching the buffer.
            return _inBuffer.ToArray();
        }

        #endregion

        #region P U B L I C  M E M B E R S

        public EncodingFormat EncodingFormat
        {
            get
            {
                return this._encodingFormat;
            }
            set
            {
                this._encodingFormat = value;
            }
        }

        #region M E T H O D S

        // Sends  string
        public void Write(string s_OutString)
        {
            byte[] b_OutString = GetBytes(s_OutString);

            Write(b_OutString, b_OutString.Length);
        }

        // Sends a set number of bytes
        public void Write(byte[] outData, int length)
        {
            try
            {
                // Sends only while a socket exists and is connected; otherwise the write fails.
                // Any exception, including no TcpClient being assigned, is logged and rethrown,
                // so lost data is never taken as sent.
                if (_tcpClient.Client != null)
                {
                    if (_tcpClient.Client.Connected)
                    {
                        NetworkStream networkStream = _tcpClient.GetStream();
                        networkStream.Write(outData, 0, length);
                        return;
                    }
                }
                throw new System.IO.IOException("The client is not connected.");
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the whole in buffer as string.
        /// </summary>
        /// <returns></returns>
        public string GetInBufferAsString()
        {
            return GetString(BufferToArray());
        }


        public byte[] GetInBuffer()
        {
            return BufferToArray();
        }


        /// <summary>
        /// Deletes the whole buffer.
        /// </summary>
        public void ClearInBuffer()
        {
            _inBuffer.Clear();
        }
        /// <summary>
        /// Deletes the first (bytesToDelete)-amount of datarecords
        /// from the in buffer.
        /// </summary>
        /// <param name="bytesToDelete"></param>
        public void DeleteInBufferData(int bytesToDelete)
        {
            // Accepts 0 up to Count. A negative count or one larger than the buffer does nothing.
            if (bytesToDelete > -1 & bytesToDelete <= _inBuffer.Count)
            {
                _inBuffer.RemoveRange(0, bytesToDelete);
            }
        }

        /// <summary>
        /// Deletes the first (charsToDelete)-chars from the in buffer,
        /// depening on the encoding format.
        /// </summary>
        /// <param name="charsToDelete"></param>
        public void DeleteInBufferDataAsString(int charsToDelete)
        {
            int bytesToDelete = 0;
            try
            {
                switch (this.EncodingFormat)
                {
                    case EncodingFormat.Unicode:
                        bytesToDelete = charsToDelete * 2;
                        break;
                    case EncodingFormat.UTF7:
                    case EncodingFormat.UTF8:
                    case EncodingFormat.UTF32:
                        // A character takes a varying number of bytes, so the first chars are
                        // encoded again to count them.
                        bytesToDelete = GetBytes(GetInBufferAsString().Substring(0, charsToDelete)).Length;
                        break;
                    case EncodingFormat.ASCII:
                        bytesToDelete = charsToDelete;
                        break;
                } //switch

                // A count outside the buffer is ignored or fails here, so an over-long request
                // removes nothing.
                this.DeleteInBufferData(bytesToDelete);
            }
            catch (Exception ex)
            {
               ApplicationLogger.LogError("", ex);
            }
        }
        #endregion

        #endregion
    }
}
