using System.Diagnostics;

namespace JALTENIA.AuthGateway.Tests;

/// <summary>
/// Runs a built program (the gateway with program arguments, or the OpenID Connect stand-in) as
/// its own process, from its project folder so that it reads its own appsettings.json.
/// </summary>
public sealed class ProgramProcess : IDisposable
{
    private readonly Process _process;

    private ProgramProcess(Process process)
    {
        _process = process;
    }

    /// <summary>
    /// The folder of the checkout, found upwards from the test's output folder.
    /// </summary>
    public static string Root
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "src", "JALTENIA.AuthGateway")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }

    /// <summary>
    /// Starts the program and returns once it says it has started.
    /// </summary>
    public static async Task<ProgramProcess> StartAsync(string projectFolder, string assembly, IDictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.Combine(Root, projectFolder),
            RedirectStandardOutput = true
        };
        start.ArgumentList.Add(assembly);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment)
            start.Environment[name] = value;

        var program = new ProgramProcess(Process.Start(start));
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            var line = await program._process.StandardOutput.ReadLineAsync();
            if (line == null)
                break;
            if (line.Contains("Application started"))
                return program;
        }

        program.Dispose();
        throw new InvalidOperationException($"{assembly} did not start");
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }
}
