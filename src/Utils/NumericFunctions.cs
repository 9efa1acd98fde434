namespace LORRIVEX.Utils
{
    public static class NumericFunctions
    {
        /// <summary>
        /// Formats the value as eight upper-case hex digits, e.g. 0x04036001 as "04036001".
        /// </summary>
        public static string ConvertUINTToHexString(uint value)
        {
            return value.ToString("X8");
        }
    }
}
