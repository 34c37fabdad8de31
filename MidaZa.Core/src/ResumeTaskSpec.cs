/*
 * Builds the Task Scheduler registration XML for a per-user task that runs the pairing executable
 * with --resume under the owner's own account. BuildXml checks its inputs first, then emits one
 * document with a delayed logon trigger and a one-shot time trigger, both feeding the same Exec
 * action. ResumeTaskControl deletes the task by the same TaskName.
 */
using System.Globalization;
using System.Xml.Linq;

namespace MidaZa.Core;

/// <summary>
/// Task Scheduler XML for user pairing (Windows schema 1.2).
/// </summary>
public static class ResumeTaskSpec
{
    public const string TaskName = "BrasaRix-User-Pairing";
    public const string PairExeFileName = "BrasaRix-Pair.exe";

    public static string BuildXml(string exePath, DateTimeOffset oneShotUtc, string ownerSid)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            throw new ArgumentException("pair exe required", nameof(exePath));
        }
        // The command path is written into the task definition, so a path that looks like it
        // carries an install token is rejected; the check ignores case.
        if (exePath.Contains("--token", StringComparison.OrdinalIgnoreCase)
            || exePath.Contains("install_token", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("task target must not carry a token", nameof(exePath));
        }
        // The owner is normalized by PairingOwner before use, and an input that normalizes to an
        // empty string is rejected.
        var sid = PairingOwner.Normalize(ownerSid);
        if (sid.Length == 0)
        {
            throw new ArgumentException("owner required", nameof(ownerSid));
        }

        // StartBoundary carries the Z suffix, so Task Scheduler reads it as UTC, e.g.
        // 2024-05-01T12:00:00Z for any offset input.
        var startBoundary = oneShotUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // The Principal id Owner is referenced by the Actions Context attribute, so renaming one
        // means renaming the other. The task runs with the owner's interactive token at least
        // privilege. In Settings, IgnoreNew stops a second instance while one is running,
        // StartWhenAvailable lets a missed time trigger run once the PC is available, and PT20M
        // caps each run at twenty minutes.
        var doc = new XDocument(
            new XElement(
                ns + "Task",
                new XAttribute("version", "1.2"),
                new XElement(
                    ns + "RegistrationInfo",
                    new XElement(ns + "Description", "BrasaRix account pairing. Removed after the PC is linked.")),
                new XElement(
                    ns + "Principals",
                    new XElement(
                        ns + "Principal",
                        new XAttribute("id", "Owner"),
                        new XElement(ns + "UserId", sid),
                        new XElement(ns + "LogonType", "InteractiveToken"),
                        new XElement(ns + "RunLevel", "LeastPrivilege"))),
                new XElement(
                    ns + "Triggers",
                    new XElement(
                        ns + "LogonTrigger",
                        new XElement(ns + "Enabled", "true"),
                        new XElement(ns + "Delay", "PT15S")),
                    new XElement(
                        ns + "TimeTrigger",
                        new XElement(ns + "StartBoundary", startBoundary),
                        new XElement(ns + "Enabled", "true"))),
                new XElement(
                    ns + "Settings",
                    new XElement(ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(ns + "DisallowStartIfOnBatteries", "false"),
                    new XElement(ns + "StopIfGoingOnBatteries", "false"),
                    new XElement(ns + "AllowHardTerminate", "true"),
                    new XElement(ns + "StartWhenAvailable", "true"),
                    new XElement(ns + "Enabled", "true"),
                    new XElement(ns + "Hidden", "false"),
                    new XElement(ns + "RunOnlyIfIdle", "false"),
                    new XElement(ns + "WakeToRun", "false"),
                    new XElement(ns + "ExecutionTimeLimit", "PT20M"),
                    new XElement(ns + "Priority", "7")),
                new XElement(
                    ns + "Actions",
                    new XAttribute("Context", "Owner"),
                    new XElement(
                        ns + "Exec",
                        new XElement(ns + "Command", exePath),
                        new XElement(ns + "Arguments", "--resume")))));

        // DisableFormatting returns the whole XML on one line, with no indentation whitespace.
        return doc.ToString(SaveOptions.DisableFormatting);
    }
}
