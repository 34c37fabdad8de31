/*
 * Tests for the core rules the setup rests on. They cover how a token is found and masked, how the
 * command line is read, and which base URLs the allowlist admits. They also cover which screen
 * each error gets, how the agent context takes a token, and how statuses, hashes, disk errors,
 * readiness facts and error codes become error and exit codes. Each test calls the MidaZa.Core
 * types directly. Only the context test touches the disk, in a fresh temporary folder that it
 * deletes in a finally block.
 */
using System.ComponentModel;
using MidaZa.Core;
using Xunit;

namespace MidaZa.Tests;

/// <summary>The core rules the install jobs rest on.</summary>
public sealed class CoreRulesTests
{
    /// <summary>
    /// The file-name cases expect the prefix to match in any letter case and a trailing " (2)" to
    /// be dropped. A hyphen inside the token stays, while a trailing "-1" is cut off. A full GUID
    /// keeps every hyphen.
    /// </summary>
    [Theory]
    [InlineData("/dl/BrasaRix-Setup-abcd1234efgh.exe", "abcd1234efgh")]
    [InlineData("/dl/brasarix-setup-abcd1234efgh (2).EXE", "abcd1234efgh")]
    [InlineData("/dl/BrasaRix-Setup-ab-d1234.exe", "ab-d1234")]
    [InlineData("/dl/BrasaRix-Setup-abcd1234efgh-1.exe", "abcd1234efgh")]
    [InlineData("/dl/BrasaRix-Setup-0f8fad5b-d9cb-469f-a165-70867728950e.exe", "0f8fad5b-d9cb-469f-a165-70867728950e")]
    public void The_token_is_read_from_the_downloaded_file_name(string path, string token)
    {
        // With no arguments, the path is the only source, so the source must come back as
        // "filename".
        Assert.True(TokenParser.TryResolveWithSource(Array.Empty<string>(), path, out var found, out var source, out _));
        Assert.Equal(token, found);
        Assert.Equal("filename", source);
    }

    [Fact]
    public void Token_resolution_prefers_the_command_line_and_tells_invalid_from_missing()
    {
        var named = "/dl/BrasaRix-Setup-abcd1234efgh.exe";
        // Both a command-line token and a named file are present here; the command line wins and
        // is reported as "cli".
        Assert.True(TokenParser.TryResolveWithSource(new[] { "--token", "wxyz5678abcd" }, named, out var token, out var source, out _));
        Assert.Equal(("wxyz5678abcd", "cli"), (token, source));
        // An invalid command-line token does not fall back to the file name.
        Assert.False(TokenParser.TryResolveWithSource(new[] { "bad!token" }, named, out _, out _, out var error));
        Assert.Equal(ErrorCodes.TokenInvalid, error);
        // A file name whose token part is just "ab" counts as invalid, not missing. Only a name
        // with no token part at all gives TokenMissing, with the source "missing".
        Assert.False(TokenParser.TryResolveWithSource(Array.Empty<string>(), "/dl/BrasaRix-Setup-ab.exe", out _, out _, out error));
        Assert.Equal(ErrorCodes.TokenInvalid, error);
        Assert.False(TokenParser.TryResolveWithSource(Array.Empty<string>(), "/dl/BrasaRix-Setup.exe", out _, out source, out error));
        Assert.Equal((ErrorCodes.TokenMissing, "missing"), (error, source));
        // The masked form always ends in four stars, whatever the length. A twelve-character token
        // keeps its first four characters; a four-character token keeps none.
        Assert.Equal("abcd****", TokenParser.TruncateForLog("abcd1234efgh"));
        Assert.Equal("****", TokenParser.TruncateForLog("abcd"));
    }

    [Fact]
    public void The_command_line_gives_the_modes_the_base_url_and_the_last_token()
    {
        // "/S" sets quiet mode. The bare "bare1234" comes before "--token=abcd1234", and the later
        // one is kept. The base URL loses its trailing slash.
        var options = CliParser.Parse(new[] { "/S", "bare1234", "--base-url", "http://127.0.0.1:8765/", "--token=abcd1234", "--defer-user-pairing" });
        Assert.Equal("abcd1234", options.Token);
        Assert.Equal("http://127.0.0.1:8765", options.BaseUrl);
        Assert.True(options.Quiet && options.BaseUrlExplicit && options.DeferUserPairing);

        // A final "--base-url" with no value still marks the URL as explicit but leaves the
        // default, which the allowlist must admit. "--resume" and "/uninstall" can both be set.
        // With no token argument, Token stays null.
        var defaults = CliParser.Parse(new[] { "--resume", "/uninstall", "--keep-logs", "--base-url" });
        Assert.True(defaults.PairOnly && defaults.Uninstall && defaults.KeepLogs && defaults.BaseUrlExplicit);
        Assert.Equal(InstallUrls.DefaultBaseUrl, defaults.BaseUrl);
        Assert.True(HostAllowlist.TryValidate(InstallUrls.DefaultBaseUrl, out _, out _));
        Assert.Null(defaults.Token);
    }

    [Theory]
    [InlineData("https://vendor.example", true)]
    [InlineData("https://DEV.vendor.example/x", true)]
    [InlineData("http://127.0.0.1:8765", true)]
    [InlineData("http://localhost", true)]
    [InlineData("http://vendor.example", false)]
    [InlineData("https://vendor.example.evil.example", false)]
    [InlineData("http://127.0.0.2", false)]
    [InlineData("not a url", false)]
    public void Only_allowed_hosts_pass_and_plain_http_only_on_loopback(string url, bool allowed)
    {
        // On success the error must be an empty string, not null; on refusal the URI is null and
        // the error is HostDenied.
        Assert.Equal(allowed, HostAllowlist.TryValidate(url, out var uri, out var error));
        Assert.Equal(allowed, uri is not null);
        Assert.Equal(allowed ? "" : ErrorCodes.HostDenied, error);
    }

    [Fact]
    public void Each_outcome_maps_to_its_screen()
    {
        // An invalid token gets a failure screen with no steps and no Retry but with its code
        // shown; a denied host shares its title.
        var invalid = UserUx.ForError(ErrorCodes.TokenInvalid);
        Assert.Equal((UxCategory.Failure, false, false, ErrorCodes.TokenInvalid), (invalid.Category, invalid.ShowSteps, invalid.CanRetry, invalid.TechnicalCode));
        Assert.Equal(invalid.Title, UserUx.ForError(ErrorCodes.HostDenied).Title);

        // The pairing and download screens offer Retry.
        foreach (var code in new[] { ErrorCodes.PairingDenied, ErrorCodes.NetworkError, ErrorCodes.ServiceNotRunning })
        {
            // Each of these screens must offer Retry with a label, show no progress and have no
            // Open button.
            var screen = UserUx.ForError(code);
            Assert.True(screen.CanRetry && !string.IsNullOrEmpty(screen.RetryLabel) && !screen.ShowProgress);
            Assert.Null(screen.OpenLabel);
        }

        // A second setup gets the already-in-progress screen. An empty code still gets a screen,
        // just without a technical code.
        Assert.Equal(UxCategory.AlreadyInProgress, UserUx.ForError(ErrorCodes.InstallAlreadyRunning).Category);
        Assert.Equal(ErrorCodes.DiskFull, UserUx.ForError(ErrorCodes.DiskFull).TechnicalCode);
        Assert.Null(UserUx.ForError("").TechnicalCode);

        // Success shows steps and progress, offers no Retry, carries no code and must have an Open
        // label.
        var success = UserUx.Success();
        Assert.Equal((UxCategory.Success, true, true, false, null), (success.Category, success.ShowSteps, success.ShowProgress, success.CanRetry, success.TechnicalCode));
        Assert.False(string.IsNullOrEmpty(success.OpenLabel));
    }

    [Fact]
    public void The_context_takes_a_real_token_once_and_never_replaces_it()
    {
        // The context file sits in a data folder that does not exist yet, so the first successful
        // TryApply must create it.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var context = Path.Combine(dir, "data", "bootstrap_context.json");
        try
        {
            // The offline-deferred marker is refused and leaves the context unbound.
            Assert.False(BootstrapContextToken.TryApply(context, null, DeferPairing.OfflineDeferred));
            Assert.False(BootstrapContextToken.IsBound(context));

            // The stored site loses its trailing slash.
            Assert.True(BootstrapContextToken.TryApply(context, "http://127.0.0.1:8765/", "abcd1234efgh"));
            Assert.True(BootstrapContextToken.IsBound(context));
            Assert.Equal("http://127.0.0.1:8765", BootstrapContextToken.ReadSite(context));
            // Applying the same token again reports success, while a different token is refused
            // and the stored one stays.
            Assert.True(BootstrapContextToken.TryApply(context, null, "abcd1234efgh"));
            Assert.False(BootstrapContextToken.TryApply(context, null, "wxyz5678abcd"));
            Assert.Equal("abcd1234efgh", BootstrapContextToken.ReadToken(context));

            // A hand-written file holding only a token also counts as bound and still refuses a
            // new token.
            File.WriteAllText(context, "{\"token\":\"abcd1234efgh\"}");
            Assert.False(BootstrapContextToken.TryApply(context, null, "wxyz5678abcd"));
            Assert.Equal("abcd1234efgh", BootstrapContextToken.ReadToken(context));

            // Content that is not a JSON object is refused and left exactly as it was.
            File.WriteAllText(context, "[]");
            Assert.False(BootstrapContextToken.TryApply(context, null, "wxyz5678abcd"));
            Assert.Equal("[]", File.ReadAllText(context));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Statuses_and_failures_map_to_error_and_exit_codes()
    {
        // 404 and 403 both mean an invalid token, 503 an unavailable server, and 400 a failed
        // download.
        Assert.Equal(ErrorCodes.TokenInvalid, InstallHttpErrors.FromStatusCode(404));
        Assert.Equal(ErrorCodes.TokenInvalid, InstallHttpErrors.FromStatusCode(403));
        Assert.Equal(ErrorCodes.ServerUnavailable, InstallHttpErrors.FromStatusCode(503));
        Assert.Equal(ErrorCodes.DownloadFailed, InstallHttpErrors.FromStatusCode(400));

        // The hash check ignores letter case. A hash of other bytes fails, and so does a hash
        // missing its first character.
        var script = new byte[] { 1, 2, 3 };
        Assert.True(Integrity.HashesEqual(Integrity.Sha256Hex(script).ToUpperInvariant(), script));
        Assert.False(Integrity.HashesEqual(Integrity.Sha256Hex(new byte[] { 1, 2 }), script));
        Assert.False(Integrity.HashesEqual(Integrity.Sha256Hex(script).Substring(1), script));

        // A disk-full error must be found even as an inner exception, and from a Win32Exception;
        // the HRESULT on the last line is not counted.
        Assert.True(DiskFull.Is(new InvalidOperationException("x", new IOException("full", unchecked((int)0x80070070)))));
        Assert.True(DiskFull.Is(new Win32Exception(39)));
        Assert.False(DiskFull.Is(new IOException("other", unchecked((int)0x80070020))));

        // Readiness gives 0 when key, service and version all agree, 30 when the installed version
        // differs, and 40 when the service is not running.
        Assert.Equal(0, InstallReadiness.ExitCode(new InstallFacts(true, true, "1.0.0"), "1.0.0"));
        Assert.Equal(30, InstallReadiness.ExitCode(new InstallFacts(true, true, "0.9.0"), "1.0.0"));
        Assert.Equal(40, InstallReadiness.ExitCode(new InstallFacts(true, false, "1.0.0"), "1.0.0"));
    }

    /// <summary>
    /// A failed handoff maps to the pairing-deferred exit code. A denied host and any unknown code
    /// both fall back to InstallFail.
    /// </summary>
    [Theory]
    [InlineData(ErrorCodes.ElevationDenied, QuietExitCodes.Elevation)]
    [InlineData(ErrorCodes.HashMismatch, QuietExitCodes.Integrity)]
    [InlineData(ErrorCodes.ServiceNotRunning, QuietExitCodes.ServiceFail)]
    [InlineData(ErrorCodes.HandoffTimeout, QuietExitCodes.PairingDeferred)]
    [InlineData(ErrorCodes.DiskFull, QuietExitCodes.DiskFull)]
    [InlineData(ErrorCodes.InstallAlreadyRunning, QuietExitCodes.AlreadyRunning)]
    [InlineData(ErrorCodes.ServerUnavailable, QuietExitCodes.Network)]
    [InlineData(ErrorCodes.HostDenied, QuietExitCodes.InstallFail)]
    [InlineData("SOMETHING_NEW", QuietExitCodes.InstallFail)]
    public void Error_codes_map_to_silent_exit_codes(string errorCode, int exitCode)
    {
        Assert.Equal(exitCode, QuietExitCodes.FromErrorCode(errorCode));
    }
}
