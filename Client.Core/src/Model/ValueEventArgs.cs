namespace Client.Core.Model
{
    /// <summary>
    /// Carries a single value with an event.
    /// </summary>
    public sealed class ValueEventArgs<T>
        : System.EventArgs
    {
        public ValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
