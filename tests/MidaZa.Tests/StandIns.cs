/*
 * Sets up the shared fixture for the "machine" collection. It puts stub command-line tools first
 * on PATH, points them at a fresh state folder through an environment variable, and serves the
 * test install script from a local stub server that knows one token. Tests read the stubs' results
 * through ServiceState and TaskPath, and read the registry through UninstallVersion. Reset runs at
 * construction, before each test and at disposal.
 */
using System.Net;
using System.Net.Sockets;
using BrasaRixServer;
using Microsoft.Win32;
using MidaZa.Core;
using Xunit;

namespace MidaZa.Tests;

/// <summary>Tests that change the machine (BrasaRix folder, registry, stand-in state) run one at a time.</summary>
[CollectionDefinition("machine")]
public sealed class MachineCollection : ICollectionFixture<StandIns>
{
}

/// <summary>
/// The stand-in commands first on PATH with their own state folder, and the stand-in server
/// knowing one token.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string KnownToken = "abcd1234efgh";

    public StandIns()
    {
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up from the test output folder to the first folder holding stubs/bin/sc.exe.
        // Putting that bin folder first on PATH makes its tools shadow the system ones.
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "bin", "sc.exe")))
            root = root.Parent!;
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(root.FullName, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        State = Path.Combine(Path.GetTempPath(), "brasarix-tests-" + Guid.NewGuid().ToString("N"));
        // The stubs read this variable to learn where to record services and tasks.
        Environment.SetEnvironmentVariable("BRASARIX_STUB_STATE", State);
        Server = Serve(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.ps1")));
        Reset();
    }

    public string State { get; }
    public StubServer Server { get; }

    public string ServiceState
    {
        get
        {
            var path = Path.Combine(State, "services", ServiceProbe.AgentServiceName);
            // Each stub service is a file named after the agent service that holds its state, and
            // a missing file reads as "absent".
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "absent";
        }
    }

    public string TaskPath => Path.Combine(State, "tasks", ResumeTaskSpec.TaskName + ".xml");

    public static StubServer Serve(byte[] script)
    {
        var server = new StubServer(FreePort(), script, new[] { KnownToken });
        server.Start();
        return server;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is read and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string? UninstallVersion()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(ArpRegistration.UninstallSubKey);
        // The 64-bit registry view is read whatever the process bitness, and a missing key gives
        // null.
        return key?.GetValue("DisplayVersion") as string;
    }

    /// <summary>A fresh machine: no BrasaRix folder, programs-list entry, service or task.</summary>
    public void Reset()
    {
        if (Directory.Exists(BrasaRixPaths.InstallDirectory()))
            Directory.Delete(BrasaRixPaths.InstallDirectory(), recursive: true);
        // The stub state folder is deleted as well, so the stubs start with no recorded services
        // or tasks.
        ArpRegistration.Remove();
        if (Directory.Exists(State))
            Directory.Delete(State, recursive: true);
    }

    /// <summary>Creates the resume task as the deferred install would, through schtasks.exe.</summary>
    public void CreateResumeTask()
    {
        var xml = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        // The task is built for a fixed account SID and the current time, and the temporary XML is
        // deleted after schtasks has run.
        File.WriteAllText(xml, ResumeTaskSpec.BuildXml(BrasaRixPaths.PairExePath(), DateTimeOffset.UtcNow, "S-1-5-21-1-2-3-1001"));
        InstallRunner.RunTool("schtasks.exe", "/Create", "/TN", ResumeTaskSpec.TaskName, "/XML", xml, "/F");
        File.Delete(xml);
    }

    public void Dispose()
    {
        Server.Dispose();
        Reset();
    }
}
