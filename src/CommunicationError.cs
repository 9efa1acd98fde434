namespace LORRIVEX.Comms
{
    /// <summary>
    /// A communication error: its code and the text that describes it.
    /// </summary>
    public class CommunicationError
    {
        public CommunicationError(int code, string text)
        {
            Code = code;
            Text = text;
        }

        public int Code { get; private set; }

        public string Text { get; private set; }
    }
}
