using System.Text;

namespace LORRIVEX.Utils
{
    public static class Functions
    {
        /// <summary>
        /// Decodes the bytes as ASCII text; zero padding comes back as NUL characters.
        /// </summary>
        public static string GetStringFromByteArray(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Encodes the text as ASCII, followed by a zero byte when zeroTerminated is set.
        /// </summary>
        public static byte[] GetByteArrayFromAsciiString(string text, bool zeroTerminated)
        {
            return Encoding.ASCII.GetBytes(zeroTerminated ? text + "\0" : text);
        }
    }
}
