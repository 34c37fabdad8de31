namespace BrasaRixServer;

/// <summary>
/// Runs the stand-in BrasaRix web service: BrasaRixServer.exe [--port N] [--script FILE] TOKEN...
/// The script defaults to the agent install script stand-in copied beside the exe.
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        var port = 8765;
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.ps1");
        var tokens = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length)
                port = int.Parse(args[++i]);
            else if (args[i] == "--script" && i + 1 < args.Length)
                script = args[++i];
            else
                tokens.Add(args[i]);
        }

        using var server = new StubServer(port, File.ReadAllBytes(script), tokens);
        server.Start();
        Console.WriteLine("BrasaRix stand-in server on " + server.BaseUrl + " for " + tokens.Count + " token(s)");
        Thread.Sleep(Timeout.Infinite);
    }
}
