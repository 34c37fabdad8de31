/*
 * Defines the fixed lower-case string values that label the source of an install context, one
 * constant per source.
 */
namespace MidaZa.Core;

public static class InstallContextSource
{
    public const string Filename = "filename";
    public const string Cli = "cli";
    public const string Session = "session";

    /// <summary>
    /// Context obtained through browser pairing.
    /// </summary>
    public const string BrowserPairing = "browser_pairing";

    public const string Missing = "missing";
}
