using System;
using System.IO.Ports;

namespace LORRIVEX.Comms.Serial
{
    /// <summary>
    ///  ISerialClient接口用来定义串口通信类提供的主要方法等。
    /// </summary>
    public interface ISerialClient:ICommunication
    {
        /// <summary>
        /// 获取或设置串行停止位
        /// </summary>
        StopBits StopBits { get; set; }

        /// <summary>
        /// 获取或设置一个值，该值指示使能RTS信号线
        /// </summary>
        bool RTSEnable { get; set; }

        /// <summary>
        /// 获取或设置发送缓冲区的大小。
        /// </summary>
        int WriteBufferSize { get; set; }

        /// <summary>
        /// 获取或设置接收缓冲区的大小。
        /// </summary>
        int ReadBufferSize { get; set; }
        
        /// <summary>
        /// 获取或设置校验模式
        /// </summary>
        Parity Parity { get; set; }

        /// <summary>
        /// 获取或设置一个值，该值表示在 SerialPort 对象中 ReadLine 和 WriteLine 方法使用的值。
        /// </summary>
        string NewLine { get; set; }

        /// <summary>
        /// 获取或设置串行端口通信的握手协议
        /// </summary>
        Handshake Handshake { get; set; }

        /// <summary>
        /// 获取或设置一个值，该值指示在初始化时启用DTR。
        /// </summary>
        bool DTREnable { get; set; }

        /// <summary>
        /// 获取或设置标准数据位长度。
        /// </summary>
        int DataBits { get; set; }

        /// <summary>
        /// 获取或设置串口通信的波特率。
        /// </summary>
        int BaudRate { get; set; }

        /// <summary>
        /// 获取或设置非标准的波特率。
        /// </summary>
        int CustomBaudRate { get; set; }

        /// <summary>
        /// 获取或设置端口的串行号。
        /// </summary>
        uint PortNumber { get; set; }

        /// <summary>
        /// 获取或设置一个值，该值指示通信端口的打开或关闭状态。
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// 获取接收到的字节数。
        /// </summary>
        int BytesToRead { get; }

        /// <summary>
        /// 获取或设置一个值，该值指示等待打开通信的超时时间(单位:毫秒)。	
        /// </summary>
        int OpenTimeout { get; set; }

        /// <summary>
        /// 获取或设置一个值，该值指示在读通信时等待的超时时间(单位:毫秒)。	
        /// </summary>
        int ReadTimeout { get; set; }

        /// <summary>
        /// 获取或设置一个值，该值指示在写通信的超时时间(单位:毫秒)。	
        /// </summary>
        int WriteTimeout { get; set; }

        /// <summary>
        /// 使用编码格式写字符串数据。
        /// </summary>
        EncodingFormat EncodingFormat { get; set; }

        /// <summary>
        /// 将一个触发接收事件的字节数。(如设置为 n, 当缓冲区的内容满n个字节后,会触发DataReceived事件并转入数据到达处理函数)
        /// </summary>
        int ReceivedBytesThreshold { get; set; }

        /// <summary>
        /// 起始帧 以二进制数组的形式。
        /// </summary>
        byte[] StartOfFrame { get; set; }

        /// <summary>
        /// 结束帧 以二进制数组的形式。
        /// </summary>
        byte[] EndOfFrame { get; set; }

        /// <summary>
        /// 通信过程中的地址标识 用于显示。
        /// </summary>
        string DisplayAddress { get; }

        /// <summary>
        /// 用户自定义的连接请求处理方法在收到通信端口请求后触发。
        /// </summary>
        event ConnectEventHandler Connect;

        /// <summary>
        /// 在完成通信端口自动设置和连接请求处理方法处理后触发。
        /// </summary>
        event ConnectedEventHandler Connected;

        /// <summary>
        /// 在通信端口断开时触发。
        /// </summary>
        event DisconnectedEventHandler Disconnected;

        /// <summary>
        /// 在通信端口被强行断开时触发
        /// </summary>
        event DisconnectedEventHandler ForciblyDisconnected;

        /// <summary>
        ///  在虚连接方式下，表示收到数据缓冲区中字节量超过设定要求。
        /// </summary>
        event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// 在通信过程中出现错误时触发
        /// </summary>
        event ErrorEventHandler Error;

        /// <summary>
        /// 异步方式打开通信端口。	
        /// </summary>
        bool Open();

        /// <summary>
        /// 关闭指定设备，释放相应的资源。
        /// </summary>
        bool Close();

        /// <summary>
        /// 发送字符串
        /// </summary>
        bool Write(String dataString);

        /// <summary>
        /// 发送二进制数据
        /// </summary>
        bool Write(byte[] dataBytes);

        /// <summary>
        /// 从输入缓冲区读取一个字节的同步操作。
        /// </summary>
        bool ReadByte(out Byte buffer);

        /// <summary>
        /// 从输入缓冲区读取所有内容的同步操作。
        /// </summary>
        bool ReadBytes(out byte[] buffer);

        /// <summary>
        /// 从输入缓冲区读取所有内容到字符串的同步操作。
        /// </summary>
        bool ReadString(out string buffer);

        /// <summary>
        /// 清空输入缓冲区
        /// </summary>
        bool ClearInBuffer();

        /// <summary>
        /// 清空输出缓冲区
        /// </summary>
        void ClearOutBuffer();

        /// <summary>
        /// 获得最后一次通信错误的值。
        /// </summary>
        CommunicationError GetLastError();
    }
}
