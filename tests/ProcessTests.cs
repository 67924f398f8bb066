/*
 * Runs the example program through dotnet as separate processes, each with its own temporary
 * config folder. The tests collect its standard output lines and check that expected lines appear
 * in order. One test pairs a host and a joining client on a free local port and expects both to
 * log the same fight. The other runs a copy of the example with a broken bundle and a bad sound,
 * and expects both to be logged while the run goes on without the fight.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests;

/// <summary>The example run as its users run it, each in its own process.</summary>
public class ProcessTests
{
    /// <summary>
    /// Goes four folders up from the test output and into the example's output for the same build
    /// configuration, which is the name of the test output folder's parent.
    /// </summary>
    private static readonly string ExampleDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));

    private static string ConfigDirectory(params string[] lines)
    {
        // A fresh folder per call keeps each process's config apart; the file name is the one the
        // example reads.
        string directory = Path.Combine(Path.GetTempPath(), "bowser-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.WriteAllLines(Path.Combine(directory, "Alranix.REPO.Bowser.cfg"), lines);
        return directory;
    }

    private static Process Start(string exampleDirectory, string arguments)
    {
        // Redirecting standard output requires UseShellExecute to be false.
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(exampleDirectory, "Example.dll")}\" {arguments}") { RedirectStandardOutput = true, UseShellExecute = false };
        return Process.Start(info);
    }

    private static string[] Finish(Process process)
    {
        // Reading starts before the wait so that a full output pipe cannot stall the child
        // process.
        var output = process.StandardOutput.ReadToEndAsync();
        // 180000 ms is a three-minute limit per process.
        Assert.True(process.WaitForExit(180000), "timed out");
        // Trailing \r is stripped so that lines compare the same whichever line ending was
        // written.
        return output.Result.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    }

    private static void AssertInOrder(string[] lines, params string[] expected)
    {
        int at = -1;
        foreach (string line in expected)
        {
            // Each prefix is searched only after the previous match, so the expected lines must
            // appear in this order, though other lines may come between.
            at = Array.FindIndex(lines, at + 1, l => l.StartsWith(line));
            Assert.True(at >= 0, line + " missing in order from:\n" + string.Join("\n", lines));
        }
    }

    [Fact]
    public void ClientMirrorsTheMastersFight()
    {
        // Binding to port 0 gets a free port from the system; it is released so the host process
        // can listen on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string[] settings = { "[General]", "ForceBowserLevel = true", "[Fight]", "GraceSeconds = 2", "ThrowsToWin = 1", "ExitDelaySeconds = 2" };
        Process master = Start(ExampleDirectory, $"--config \"{ConfigDirectory(settings)}\" --host {port}");
        Process client = Start(ExampleDirectory, $"--config \"{ConfigDirectory(settings)}\" --join {port}");
        string[] clientLines = Finish(client);
        string[] masterLines = Finish(master);

        // The closing "[level] " prefix matches whatever level is loaded after the star.
        string[] fight = { "[level] Level - Alranix Bowser", "[screen] SOMETHING BIG IS COMING...", "[screen] BOWSER | Dodge", "[screen] BOWSER GOES DOWN! 1 / 1", "[screen] A POWER STAR!", "[screen] STAR GET!", "[level] " };
        AssertInOrder(masterLines, fight);
        AssertInOrder(clientLines, fight);
    }

    /// <summary>The example's folder copied, with the bundle unreadable and a sound that is not Ogg.</summary>
    [Fact]
    public void BrokenArtIsLoggedAndSkipped()
    {
        string copy = Path.Combine(Path.GetTempPath(), "bowser-art-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copy);
        foreach (string file in Directory.GetFiles(ExampleDirectory))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }

        // Overwriting the bundle with text makes it unreadable, and bad.ogg is a sound file whose
        // content is not a sound.
        File.WriteAllText(Path.Combine(copy, "alranixbowser.bundle"), "not a bundle");
        File.WriteAllText(Path.Combine(copy, "bad.ogg"), "not a sound");
        // --frames 900 bounds how long the run goes before the process exits.
        string[] lines = Finish(Start(copy, $"--config \"{ConfigDirectory("[General]", "ForceBowserLevel = true", "[Fight]", "GraceSeconds = 1")}\" --frames 900"));

        Assert.Contains(lines, l => l.Contains("PrivaLor could not load bad.ogg"));
        // The bad sound is skipped while 18 others and the music still load.
        Assert.Contains(lines, l => l.Contains("PrivaLor loaded 18 sound(s). Music: True"));
        Assert.Contains(lines, l => l.Contains("Alranix Bowser bundle failed to load."));
        Assert.Contains("[screen] SOMETHING BIG IS COMING...", lines);
        // The warning still shows, but no BOWSER screen follows without the bundle.
        Assert.DoesNotContain(lines, l => l.StartsWith("[screen] BOWSER"));
    }
}
