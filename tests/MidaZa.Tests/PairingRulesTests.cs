/*
 * Checks the decision helpers behind deferred user pairing, mostly as pure calls on flags and SID
 * strings, with two cases using temporary files. The tests cover when deferral applies, whether a
 * reinstall keeps an agent identity and arms pairing, how the owner file is judged and written,
 * which base URL pairing uses, what counts as an agent identity, and what the resume task XML
 * holds. No shared fixture is used, so these tests sit outside the "machine" collection.
 */
using System.Xml.Linq;
using MidaZa.Core;
using Xunit;

namespace MidaZa.Tests;

/// <summary>The rules a deferred user pairing rests on.</summary>
public sealed class PairingRulesTests
{
    /// <summary>
    /// User and Other differ only in their last part, so any owner comparison must use the whole
    /// SID.
    /// </summary>
    private const string User = "S-1-5-21-1004336348-1177238915-682003330-1001";
    private const string Other = "S-1-5-21-1004336348-1177238915-682003330-1002";

    [Fact]
    public void Deferral_needs_a_silent_run_with_the_option_and_the_offline_token()
    {
        var options = CliParser.Parse(new[] { "--quiet", "--defer-user-pairing" });
        // Deferral needs the quiet flag, the option and a token equal to OfflineDeferred, with no
        // lowercase match. An uninstall or pair-only run switches it off.
        Assert.True(DeferPairing.IsActive(options, DeferPairing.OfflineDeferred));
        Assert.False(DeferPairing.IsActive(options, "offline-deferred"));
        Assert.False(DeferPairing.IsActive(options, "abcd1234efgh"));
        Assert.False(DeferPairing.IsActive(options with { Quiet = false }, DeferPairing.OfflineDeferred));
        Assert.False(DeferPairing.IsActive(options with { Uninstall = true }, DeferPairing.OfflineDeferred));
        Assert.False(DeferPairing.IsActive(options with { PairOnly = true }, DeferPairing.OfflineDeferred));
    }

    [Fact]
    public void A_kept_identity_disarms_the_pairing_and_only_another_account_resets_the_owner()
    {
        // When the first flag is false, nothing is preserved. When it is true, either other flag
        // is enough. With both other flags false, the nested call returns false, and that arms
        // pairing.
        Assert.False(BoundReinstall.PreserveIdentity(false, true, true));
        Assert.True(BoundReinstall.PreserveIdentity(true, true, false));
        Assert.True(BoundReinstall.PreserveIdentity(true, false, true));
        Assert.True(BoundReinstall.ArmPairing(true, BoundReinstall.PreserveIdentity(true, false, false)));
        Assert.False(BoundReinstall.ArmPairing(true, true));
        Assert.False(BoundReinstall.ArmPairing(false, false));

        // A reset needs the flag, a stored owner SID of the same kind as User that differs from
        // the current user regardless of case, and a known current user. A null current user never
        // resets.
        Assert.True(ForeignIdentity.ShouldReset(true, Other, User));
        Assert.False(ForeignIdentity.ShouldReset(false, Other, User));
        Assert.False(ForeignIdentity.ShouldReset(true, User.ToLowerInvariant(), User));
        Assert.False(ForeignIdentity.ShouldReset(true, "S-1-5-5-0-123456", User));
        Assert.False(ForeignIdentity.ShouldReset(true, Other, null));
    }

    [Fact]
    public void The_owner_file_decides_and_its_first_writer_wins()
    {
        // The cases give this order: no file is Missing, and a failed read is Unreadable even when
        // the contents match. A SID of another kind is Invalid, and an unknown current user is
        // Mismatch. A match that ignores case and surrounding spaces is Ok.
        Assert.Equal(PairingOwner.Missing, PairingOwner.Decide(false, false, null, User));
        Assert.Equal(PairingOwner.Unreadable, PairingOwner.Decide(true, true, User, User));
        Assert.Equal(PairingOwner.Invalid, PairingOwner.Decide(true, false, "S-1-5-5-0-1", User));
        Assert.Equal(PairingOwner.Mismatch, PairingOwner.Decide(true, false, User, null));
        Assert.Equal(PairingOwner.Ok, PairingOwner.Decide(true, false, " " + User.ToLowerInvariant(), User));

        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var owner = Path.Combine(dir, "pairing-owner.sid");
        try
        {
            // A malformed SID, a relative path and a SID of another kind are all refused before
            // any folder or file is created.
            Assert.False(PairingOwner.TryPersist(owner, "not a sid"));
            Assert.False(PairingOwner.TryPersist("pairing-owner.sid", User));
            Assert.False(PairingOwner.TryPersist(owner, "S-1-5-5-0-123456"));
            Assert.False(File.Exists(owner));
            Directory.CreateDirectory(dir);
            // A file holding a SID of another kind does not block the first valid writer. That
            // writer stores its SID in uppercase.
            File.WriteAllText(owner, "S-1-5-5-0-123456");
            Assert.True(PairingOwner.TryPersist(owner, User.ToLowerInvariant()));
            Assert.Equal(User, File.ReadAllText(owner));
            // Writing the same owner again succeeds, while a different account is refused and the
            // first owner stays in the file.
            Assert.True(PairingOwner.TryPersist(owner, User));
            Assert.False(PairingOwner.TryPersist(owner, Other));
            Assert.Equal(User, File.ReadAllText(owner));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void The_pairing_base_is_an_allowed_cli_url_then_the_stored_one_then_the_default()
    {
        Assert.Equal("http://127.0.0.1:8765", PairingBase.Resolve(true, "http://127.0.0.1:8765/", "http://localhost:1"));
        Assert.Equal("http://localhost:1", PairingBase.Resolve(true, "https://elsewhere.example", "http://localhost:1/"));
        Assert.Equal(InstallUrls.DefaultBaseUrl, PairingBase.Resolve(true, "https://elsewhere.example", "https://elsewhere.example"));
    }

    [Fact]
    public void An_agent_identity_is_a_non_empty_identity_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        try
        {
            // Only a non-empty .agent_id directly in the folder counts. A blank path or an empty
            // data/.agent_token does not.
            Assert.False(AgentIdentity.Present(dir));
            Assert.False(AgentIdentity.Present(" "));
            File.WriteAllText(Path.Combine(dir, "data", ".agent_token"), "");
            Assert.False(AgentIdentity.Present(dir));
            File.WriteAllText(Path.Combine(dir, ".agent_id"), "agent-42");
            Assert.True(AgentIdentity.Present(dir));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void The_resume_task_runs_the_pair_exe_for_its_owner_without_a_token()
    {
        // The owner SID goes in lowercase and comes back uppercase in UserId. StartBoundary is the
        // start time converted to UTC, so a +2 hour offset yields a value two hours earlier with a
        // Z suffix.
        var xml = XDocument.Parse(ResumeTaskSpec.BuildXml(
            @"C:\ProgramData\BrasaRix\BrasaRix-Pair.exe",
            new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.FromHours(2)),
            User.ToLowerInvariant()));
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        Assert.Equal(User, xml.Descendants(ns + "UserId").Single().Value);
        Assert.Equal("2026-12-13T08:00:00Z", xml.Descendants(ns + "StartBoundary").Single().Value);
        Assert.Equal(@"C:\ProgramData\BrasaRix\BrasaRix-Pair.exe", xml.Descendants(ns + "Command").Single().Value);
        // The task passes only --resume and no token.
        Assert.Equal("--resume", xml.Descendants(ns + "Arguments").Single().Value);

        // A command with arguments in it, or a user that is not a SID, makes BuildXml throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => ResumeTaskSpec.BuildXml("BrasaRix-Pair.exe --token abcd1234", DateTimeOffset.UtcNow, User));
        Assert.Throws<ArgumentException>(() => ResumeTaskSpec.BuildXml("BrasaRix-Pair.exe", DateTimeOffset.UtcNow, "nobody"));
    }
}
