namespace LORRIVEX.Comms.USB
{
    /// <summary>
    /// Selects which open call a USB device supports. The numeric values are fixed, so existing
    /// members must keep their numbers if new ones are added.
    /// </summary>
    internal enum OpenCommandType
    {
        /// <summary>
        /// 这个设备配备一个名为“打开”的方法，不指定任何参数
        /// </summary>
        Open = 0,

        /// <summary>
        /// 这个设备配备一个被调用的方法OpenByIdAndDescriptionAndBoudrate有三个参数，指定一个USB设备的供应商和产品ID为UInt32类型，一个插口的字符串类型中，和波特率为UInt32类型
        /// </summary>
        OpenByIdAndDescriptionAndBoudrate = 1,

       /// <summary>
        /// 这个设备配备一个被调用方法OpenByIndex与参数：索引的设备（默认为”完整的“），
        /// 定价属性（默认为零）和波特率（默认110）又称
        /// </summary>
        OpenByIndex = 2
    }
}
