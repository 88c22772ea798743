namespace SelsaRo
{
    /// <summary>
    /// A scale reply of a status and its text, serialised as status and statusMessage.
    /// </summary>
    public class l<T1, T2>
    {
        public l(T1 status, T2 statusMessage)
        {
            this.status = status;
            this.statusMessage = statusMessage;
        }

        public T1 status { get; set; }
        public T2 statusMessage { get; set; }
    }
}
