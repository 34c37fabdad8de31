using MidaZa.Core;

namespace MidaZa;

/// <summary>
/// One line per call in logs/bootstrapper.log under the BrasaRix folder, the file the pairing
/// host and the browser launcher write too. A token shows only as TokenParser.TruncateForLog
/// gives it. Best-effort: a failed write never breaks the install.
/// </summary>
internal static class BootstrapperLog
{
    public static void Write(string message, string? token) => Append(message, token);

    public static void WriteEvent(string evt, string? token, string? detail) =>
        Append(string.IsNullOrWhiteSpace(detail) ? evt : evt + " " + detail, token);

    private static void Append(string text, string? token)
    {
        try
        {
            var dir = Path.Combine(BrasaRixPaths.InstallDirectory(), "logs");
            Directory.CreateDirectory(dir);
            var line = DateTime.UtcNow.ToString("o") + " " + text.Replace('\r', ' ').Replace('\n', ' ');
            if (token is not null)
                line += " token=" + TokenParser.TruncateForLog(token);
            File.AppendAllText(Path.Combine(dir, "bootstrapper.log"), line + Environment.NewLine);
        }
        catch (Exception)
        {
            // diagnostics only
        }
    }
}
