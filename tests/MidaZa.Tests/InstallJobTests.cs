/*
 * Runs the window's two install jobs end to end against the shared stub server and stub commands:
 * InstallRunner.RunAsync installs from a token, and AssociationRunner.ResolveInstallTokenAsync
 * gets a token through browser pairing. The "machine" collection keeps these tests from running
 * alongside others that change the same folder, registry and stub state. Progress is captured on
 * the reporting thread, so phases and pairing URLs arrive in report order.
 */
using System.Text;
using BrasaRixServer;
using MidaZa.Core;
using Xunit;

namespace MidaZa.Tests;

/// <summary>The window's two install jobs, through the classes MainForm starts.</summary>
[Collection("machine")]
public sealed class InstallJobTests
{
    private readonly StandIns _standIns;

    public InstallJobTests(StandIns standIns)
    {
        _standIns = standIns;
        // xUnit builds a new instance for each test while the StandIns fixture is shared, so this
        // wipes the machine before every test.
        _standIns.Reset();
    }

    [Fact]
    public async Task Install_with_a_token_runs_the_checked_script_and_registers_the_setup()
    {
        var phases = new List<InstallPhase>();
        // Only the phase is recorded, so the joined string expects exactly four reports, one for
        // each phase, in this order.
        var progress = new SyncProgress(p => phases.Add(p.Phase));

        var code = await new InstallRunner().RunAsync(
            StandIns.KnownToken, _standIns.Server.BaseUrl, progress, CancellationToken.None, false, false);

        Assert.Equal(QuietExitCodes.Success, code);
        Assert.Equal("Prepare Download Install Service", string.Join(" ", phases));
        Assert.Equal("RUNNING", _standIns.ServiceState);
        Assert.Equal("1.0.0", StandIns.UninstallVersion());
        Assert.Equal(StandIns.KnownToken, BootstrapContextToken.ReadToken(BrasaRixPaths.ContextPath()));
        Assert.Contains(StandIns.KnownToken, _standIns.Server.StartedTokens);
        // The log keeps the token's first four characters followed by asterisks.
        Assert.Contains("installer_completed token=abcd****", File.ReadAllText(
            Path.Combine(BrasaRixPaths.InstallDirectory(), "logs", "bootstrapper.log")));
    }

    [Fact]
    public async Task Install_failures_carry_their_error_codes()
    {
        // Runs an install that must throw and returns the BootstrapperException's ErrorCode. It
        // passes null progress, so the runner runs without a reporter.
        async Task<string> Fails(string token, string baseUrl) =>
            (await Assert.ThrowsAsync<BootstrapperException>(() => new InstallRunner().RunAsync(
                token, baseUrl, null, CancellationToken.None, false, false))).ErrorCode;

        Assert.Equal(ErrorCodes.TokenInvalid, await Fails("zzzz9999yyyy", _standIns.Server.BaseUrl));
        // Nothing listens on the port that FreePort just released, so the connection fails.
        Assert.Equal(ErrorCodes.NetworkError, await Fails(StandIns.KnownToken, "http://127.0.0.1:" + StandIns.FreePort()));
        using (var failing = StandIns.Serve(Encoding.UTF8.GetBytes("exit 3")))
            Assert.Equal(ErrorCodes.InstallScriptFailed, await Fails(StandIns.KnownToken, failing.BaseUrl));
        Assert.Equal("absent", _standIns.ServiceState);
    }

    [Theory]
    [InlineData("approve")]
    [InlineData("deny")]
    public async Task Browser_pairing_gives_the_token_the_server_issues_once_the_user_approves(string decision)
    {
        // The browser cannot open here, so the pairing page comes back as progress, as the user
        // would see it; the user then answers on it.
        using var http = new HttpClient();
        var answered = new List<Task>();
        var progress = new SyncProgress(p =>
        {
            // Only reports whose message is a URL carry the pairing page, and every other message
            // is skipped.
            if (!p.Message.StartsWith("http", StringComparison.Ordinal))
                return;
            // The query's request and state values are posted back unchanged alongside the
            // decision.
            var query = new Uri(p.Message).Query.TrimStart('?').Split('&').Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
            answered.Add(http.PostAsync(_standIns.Server.BaseUrl + "/link-device", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["request"] = query["request"], ["state"] = query["state"], ["decision"] = decision
            })));
        });

        // The task is started but not awaited yet, because it completes only after the POST sent
        // from the progress callback answers it.
        var pairing = new AssociationRunner().ResolveInstallTokenAsync(_standIns.Server.BaseUrl, progress, CancellationToken.None);

        if (decision == "deny")
        {
            Assert.Equal(ErrorCodes.PairingDenied, (await Assert.ThrowsAsync<BootstrapperException>(() => pairing)).ErrorCode);
            return;
        }

        var token = await pairing;
        // Awaiting the single POST task checks that exactly one pairing URL was reported and that
        // the request completed.
        await Assert.Single(answered);
        Assert.True(BootstrapContextToken.IsRealToken(token));
        using var meta = await http.GetAsync(InstallUrls.BootstrapMeta(_standIns.Server.BaseUrl, token));
        Assert.True(meta.IsSuccessStatusCode);
    }

    /// <summary>Reports on the caller's thread, unlike Progress, so nothing is missed.</summary>
    private sealed class SyncProgress : IProgress<InstallProgress>
    {
        private readonly Action<InstallProgress> _report;
        public SyncProgress(Action<InstallProgress> report) => _report = report;
        public void Report(InstallProgress value) => _report(value);
    }
}
