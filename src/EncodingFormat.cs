namespace LORRIVEX.Comms
{
    /// <summary>
    /// The text encoding used to turn strings into bytes and back.
    /// </summary>
    public enum EncodingFormat
    {
        ASCII,
        Unicode,
        UTF32,
        UTF7,
        UTF8
    }
}
