namespace SDK.Client;

/// <summary>
/// Describes an exception that occurs during an operation on a <see cref="Client"/>.
/// </summary>
public class ClientException : Exception
{
    /// <summary>
    /// Held so the trace passed in is reported instead of the one the runtime records where this
    /// instance is thrown.
    /// </summary>
    private readonly string stackTrace;

    /// <summary>
    /// Initializes a new instance of the <see cref="ClientException"/> class.
    /// </summary>
    /// <param name="message">A descriptive error message.</param>
    /// <param name="stackTrace">A StackTrace string.</param>
    public ClientException(string message, string stackTrace)
        : base(message)
    {
        this.stackTrace = stackTrace;
    }

    /// <summary>
    /// Returns the string representation of the current exception.
    /// </summary>
    /// <returns>A string representation of the current exception.</returns>
    public override string StackTrace => stackTrace;
}
