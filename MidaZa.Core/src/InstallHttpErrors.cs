namespace MidaZa.Core;

/// <summary>
/// Distinguish server outage (5xx) from a rejected or unknown token (403/404).
/// </summary>
public static class InstallHttpErrors
{
    public static string FromStatusCode(int status)
    {
        // 403 and 404 both mean the token is rejected or unknown, not that the server is down.
        if (status == 403 || status == 404)
        {
            return ErrorCodes.TokenInvalid;
        }

        if (status >= 500 && status <= 599)
        {
            return ErrorCodes.ServerUnavailable;
        }

        // Every other status, including 4xx other than 403/404 and 1xx-3xx, maps to this generic
        // code.
        return ErrorCodes.DownloadFailed;
    }
}
