namespace MidaZa.Core;

/// <summary>
/// User-safe messages only. Never surfaces tokens, PINs, scriptlines, or raw API errors.
/// </summary>
public static class UserErrors
{
    /// <summary>
    /// The title comes from the empty error code, so it is the same for every error.
    /// </summary>
    public static string Title => UserUx.ForError("").Title;

    public static string Advice(string code)
    {
        return UserUx.ForError(code).Message;
    }

    public static bool CanRetry(string code)
    {
        return UserUx.ForError(code).CanRetry;
    }
}
