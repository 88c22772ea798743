namespace SelsaRo
{
    /// <summary>
    /// A scale reply of a status, its text and the weight, serialised as status, statusMessage and
    /// weight.
    /// </summary>
    public class m<T1, T2, T3>
    {
        public m(T1 status, T2 statusMessage, T3 weight)
        {
            this.status = status;
            this.statusMessage = statusMessage;
            this.weight = weight;
        }

        public T1 status { get; set; }
        public T2 statusMessage { get; set; }
        public T3 weight { get; set; }
    }
}
