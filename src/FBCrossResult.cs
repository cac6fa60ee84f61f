namespace FBC.Core
{
    /// <summary>
    /// What a callback receives: the status, and the error text, the string result or the bytes.
    /// </summary>
    public class FBCrossResult
    {
        public enum RequestCompleteStatus
        {
            Error = 0,
            Success = 1
        }

        public string error;
        public string stringResult;
        public byte[] bytes;
        public RequestCompleteStatus requestStatus;

        public RequestCompleteStatus RequestStatus
        {
            get { return requestStatus; }
        }

        public string Text
        {
            get { return stringResult; }
        }
    }
}
