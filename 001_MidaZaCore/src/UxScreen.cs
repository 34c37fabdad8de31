namespace MidaZa.Core;

/// <summary>Calm setup card copy. Never embed tokens, PINs, or scriptlines.</summary>
public sealed record UxScreen(
    UxCategory Category,
    string Title,
    string Message,
    bool ShowSteps,
    bool ShowProgress,
    bool CanRetry,
    string CloseLabel,
    string RetryLabel,
    string OpenLabel,
    string TechnicalCode);
