/*
 * Holds the immutable text and flags for one setup screen. The constructor copies each argument
 * into a read-only property, and as a record two screens compare equal when all ten properties
 * match.
 */
namespace MidaZa.Core;

/// <summary>Calm setup card copy. Never embed tokens, PINs, or scriptlines.</summary>
public sealed record UxScreen
{
    public UxScreen(
        UxCategory category,
        string title,
        string message,
        bool showSteps,
        bool showProgress,
        bool canRetry,
        string closeLabel,
        string? retryLabel = null,
        string? errorCode = null,
        string? primaryActionLabel = null)
    {
        Category = category;
        Title = title;
        Message = message;
        ShowSteps = showSteps;
        ShowProgress = showProgress;
        CanRetry = canRetry;
        CloseLabel = closeLabel;
        // Parameter and property names differ here: primaryActionLabel is stored as OpenLabel and
        // errorCode as TechnicalCode. All three optional values stay null when omitted.
        RetryLabel = retryLabel;
        OpenLabel = primaryActionLabel;
        TechnicalCode = errorCode;
    }

    public UxCategory Category { get; }
    public string Title { get; }
    public string Message { get; }
    public bool ShowSteps { get; }
    public bool ShowProgress { get; }
    public bool CanRetry { get; }
    public string CloseLabel { get; }
    public string? RetryLabel { get; }
    public string? OpenLabel { get; }
    public string? TechnicalCode { get; }
}
