using System;
using System.Diagnostics;
using System.IO;

namespace KelvinFights.Tests;

/// <summary>
/// Runs the example (the host: BepInEx's part and the stand-in game) as its own process on a
/// script, so each run starts the plug-in as the game does, with its own statics and patches.
/// </summary>
internal static class ExampleRun
{
    /// <summary>A fresh folder for one run's BepInEx files and saves.</summary>
    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "kf-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Runs the script's lines in <paramref name="folder"/> and returns what the run printed.</summary>
    internal static string Run(string folder, params string[] script)
    {
        string file = Path.Combine(folder, "script-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(file, script);
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(Example.Program).Assembly.Location);
        start.ArgumentList.Add(folder);
        start.ArgumentList.Add(file);
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }

    /// <summary>The path of a file the run left under its BepInEx folder.</summary>
    internal static string BepInEx(string folder, string name) => Path.Combine(folder, "BepInEx", name);
}
