namespace MidaZa;

/// <summary>User-facing error with a stable error code.</summary>
internal sealed class BootstrapperException : Exception
{
    public string ErrorCode { get; }

    /// <summary>
    /// ErrorCode picks the user screen, and Message goes only to the log detail.
    /// </summary>
    public BootstrapperException(string errorCode, string message)
        : base(message) => ErrorCode = errorCode;
}
