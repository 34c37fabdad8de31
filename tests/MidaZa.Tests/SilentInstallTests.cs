/*
 * Calls Program.Main with argument lists as an unattended setup would, then checks the quiet exit
 * code of each outcome and the state the stub commands record. The constructor wipes the machine
 * before each test, and later calls within a test run on whatever earlier calls left in place.
 */
using MidaZa.Core;
using Xunit;

namespace MidaZa.Tests;

/// <summary>The unattended install and its deferred user pairing, through Main.</summary>
[Collection("machine")]
public sealed class SilentInstallTests
{
    private readonly StandIns _standIns;

    public SilentInstallTests(StandIns standIns)
    {
        _standIns = standIns;
        _standIns.Reset();
    }

    [Fact]
    public void Silent_install_ends_with_the_exit_code_of_its_outcome()
    {
        var url = _standIns.Server.BaseUrl;

        // The token can be given with --token or by position, and /S, -q and /quiet also switch on
        // quiet mode.
        Assert.Equal(QuietExitCodes.Success, Program.Main(new[] { "--quiet", "--token", StandIns.KnownToken, "--base-url", url }));
        Assert.Equal("RUNNING", _standIns.ServiceState);
        Assert.Equal("1.0.0", StandIns.UninstallVersion());

        // An unknown token and a base URL other than the stub server both end as InstallFail,
        // while an unreachable server ends as Network.
        Assert.Equal(QuietExitCodes.InstallFail, Program.Main(new[] { "/S", "zzzz9999yyyy", "--base-url", url }));
        Assert.Equal(QuietExitCodes.Network, Program.Main(new[] { "-q", StandIns.KnownToken, "--base-url", "http://127.0.0.1:" + StandIns.FreePort() }));
        Assert.Equal(QuietExitCodes.InstallFail, Program.Main(new[] { "/quiet", StandIns.KnownToken, "--base-url", "https://other.example" }));
        // With no token and no deferral option, quiet setup exits with PairingDeferred.
        Assert.Equal(QuietExitCodes.PairingDeferred, Program.Main(new[] { "--quiet", "--base-url", url }));
    }

    [Fact]
    public void A_silent_setup_while_another_holds_the_mutex_is_already_running()
    {
        // Holding the named setup mutex here makes Main stop with AlreadyRunning before any
        // service is created.
        var held = new Mutex(true, SetupSingleton.MutexName, out _);
        try
        {
            Assert.Equal(QuietExitCodes.AlreadyRunning, Program.Main(new[] { "--quiet", StandIns.KnownToken, "--base-url", _standIns.Server.BaseUrl }));
            Assert.Equal("absent", _standIns.ServiceState);
        }
        finally
        {
            // ReleaseMutex must run on the owning thread, which is this test thread.
            held.ReleaseMutex();
            held.Dispose();
        }
    }

    [Fact]
    public void Deferred_pairing_keeps_a_bound_identity_and_otherwise_runs_the_offline_script_first()
    {
        var log = Path.Combine(BrasaRixPaths.InstallDirectory(), "logs", "bootstrapper.log");

        // A fresh machine: no server, the offline bundle's script runs, then the session user is
        // looked up through Windows' session API, which stops the run here with InstallFail.
        Assert.Equal(QuietExitCodes.InstallFail, Program.Main(new[] { "--quiet", "--defer-user-pairing" }));
        Assert.Equal("RUNNING", _standIns.ServiceState);
        Assert.Contains("powershell_exit_code 0", File.ReadAllText(log));

        // A context that holds a real token: the identity is kept and no pairing is armed.
        Assert.True(BootstrapContextToken.TryApply(BrasaRixPaths.ContextPath(), null, StandIns.KnownToken));
        Assert.Equal(QuietExitCodes.Success, Program.Main(new[] { "--quiet", "--defer-user-pairing" }));
        Assert.Equal(StandIns.KnownToken, BootstrapContextToken.ReadToken(BrasaRixPaths.ContextPath()));
        // The completion line carries CompletionDetail instead of a masked token.
        Assert.Contains("installer_completed " + BoundReinstall.CompletionDetail, File.ReadAllText(log));
        Assert.False(File.Exists(_standIns.TaskPath));
    }
}
