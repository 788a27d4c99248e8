using System;

namespace Client.Core.Model
{
    /// <summary>
    /// Carries the value that caused the error along with the message.
    /// </summary>
    internal sealed class ValueException<TValue>
        : Exception
    {
        public ValueException(TValue value,
                              string message)
            : base(message)
        {
            Value = value;
        }

        public ValueException(TValue value,
                              string message,
                              Exception innerException)
            : base(message, innerException)
        {
            Value = value;
        }

        public TValue Value { get; }
    }
}
