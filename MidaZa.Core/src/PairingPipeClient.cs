/*
 * Hands a real install token to a local named-pipe server and waits for its reply. TrySend makes
 * up to six attempts, sleeping 500 ms after each failure. Each attempt connects with a 1.5-second
 * timeout, writes the trimmed token as UTF-8 and counts a reply starting with "ok" as accepted.
 * Any exception makes that attempt fail.
 */
using System.IO.Pipes;
using System.Text;

namespace MidaZa.Core;

/// <summary>
/// Same-PC token continuation via the pairing token pipe (live for the agent install session).
/// </summary>
public static class PairingPipeClient
{
    public const string PipeName = "BrasaRixPairingToken";

    public static bool TrySend(string? token)
    {
        if (!BootstrapContextToken.IsRealToken(token))
        {
            return false;
        }

        // When nothing is listening, this blocks the calling thread for about 6 × (1.5 s + 0.5 s)
        // = 12 s before returning false.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            if (TrySendOnce(token!))
            {
                return true;
            }

            Thread.Sleep(500);
        }

        return false;
    }

    private static bool TrySendOnce(string token)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.InOut,
                PipeOptions.None);
            pipe.Connect(1500);
            var body = Encoding.UTF8.GetBytes(token.Trim());
            pipe.Write(body, 0, body.Length);
            pipe.Flush();
            // A single Read takes at most eight bytes of reply, and "ok" must begin it.
            var buffer = new byte[8];
            var read = pipe.Read(buffer, 0, buffer.Length);
            return Encoding.ASCII.GetString(buffer, 0, read)
                .StartsWith("ok", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
