using MidaZa.Core;
using Xunit;

namespace MidaZa.Tests;

/// <summary>The routes the programs-list entry and the resume task start, through Main.</summary>
[Collection("machine")]
public sealed class UninstallResumeTests
{
    private readonly StandIns _standIns;

    public UninstallResumeTests(StandIns standIns)
    {
        _standIns = standIns;
        _standIns.Reset();
    }

    [Fact]
    public void Uninstall_removes_what_the_install_put_in_place_and_keeps_logs_on_request()
    {
        Assert.Equal(0, Program.Main(new[] { "--quiet", StandIns.KnownToken, "--base-url", _standIns.Server.BaseUrl }));
        _standIns.CreateResumeTask();

        Assert.Equal(QuietExitCodes.Success, Program.Main(new[] { "--uninstall", "--quiet", "--keep-logs" }));
        Assert.Null(StandIns.UninstallVersion());
        Assert.Equal("absent", _standIns.ServiceState);
        Assert.False(File.Exists(_standIns.TaskPath));
        Assert.Equal("logs", Path.GetFileName(Assert.Single(Directory.GetFileSystemEntries(BrasaRixPaths.InstallDirectory()))));

        Assert.Equal(QuietExitCodes.Success, Program.Main(new[] { "/uninstall" }));
        Assert.False(Directory.Exists(BrasaRixPaths.InstallDirectory()));
    }

    [Fact]
    public void Resume_deletes_the_task_once_the_context_is_bound()
    {
        _standIns.CreateResumeTask();
        // Unbound: this machine has no interactive session (0), so the host stops at that check
        // and keeps the task for a later logon.
        Assert.Equal(0, Program.Main(new[] { "--resume" }));
        Assert.True(File.Exists(_standIns.TaskPath));

        Assert.True(BootstrapContextToken.TryApply(BrasaRixPaths.ContextPath(), null, StandIns.KnownToken));
        Assert.Equal(0, Program.Main(new[] { "--pair-only" }));
        Assert.False(File.Exists(_standIns.TaskPath));
    }
}
