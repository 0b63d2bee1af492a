/*
 * Tests config sync between the example's dedicated server, run as a child process, and the
 * in-process client through ServerSync's ConfigSync. A locked server's values are expected to
 * replace the client's until it leaves, a client below the required version is refused, an
 * unlocked server leaves the client's values alone, and server-side edits reach a connected
 * client. The server config locks and sets an 80% floor; the client's own config sets 50% with
 * tooltips off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ForgingPotential;
using ServerSync;
using UnityEngine;
using Xunit;

public class ServerSyncTests
{
    // The example's dedicated server, a child process in a working folder of its own.
    private sealed class Server : IDisposable
    {
        public readonly int Port;
        public readonly string ConfigPath;
        private readonly Process m_process;

        public Server(string config)
        {
            string folder = Directory.CreateTempSubdirectory("fp-server-").FullName;
            ConfigPath = Path.Combine(folder, "BepInEx", "config", "evrevo.ForgingPotential.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
            // Binding port 0 lets the OS pick a free port, which is read and then released for the
            // child to listen on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            m_process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" --server {Port}")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            });
            // Blocks until the child prints that it is listening, so the connect that follows
            // finds it.
            while (!m_process.StandardOutput.ReadLine().StartsWith("Server listening")) { }
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.WaitForExit();
        }
    }

    private const string Locked = "[1 - General]\nLock configuration = true\n[2 - Features]\nForge chance minimum (%) = 80\n";
    private const string Client = "[2 - Features]\nForge chance minimum (%) = 50\nShow tooltips (Client-side) = false\n";

    /// <summary>
    /// Polls every 20 ms and runs a game frame each time so network and sync work move on; at the
    /// time limit it returns without failing and leaves the check to the assert that follows.
    /// </summary>
    private static void Until(Func<bool> done, float seconds = 10f)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(20);
            Engine.RunFrame(Host.FrameTime);
        }
    }

    [Fact]
    public void ALockedServersValuesReplaceTheClientsUntilItLeaves()
    {
        using var server = new Server(Locked);
        using var game = new Game(Client);
        game.Run($"connect {server.Port}");
        Until(() => ForgingPotentialPlugin.ForgeSuccessFloor.Value == 80f);
        Assert.Equal(80f, ForgingPotentialPlugin.ForgeSuccessFloor.Value);
        Assert.False(ForgingPotentialPlugin.ShowForgeTooltip.Value);
        // Turning the client's own tooltip setting on in its file is expected to change nothing
        // over 31 s while connected.
        File.WriteAllText(Game.ConfigPath, File.ReadAllText(Game.ConfigPath).Replace("Show tooltips (Client-side) = false", "Show tooltips (Client-side) = true"));
        Host.RunFor(31f);
        Assert.False(ForgingPotentialPlugin.ShowForgeTooltip.Value);
        game.Run("disconnect");
        // After leaving, the client's own floor of 50 is expected back.
        Assert.Equal(50f, ForgingPotentialPlugin.ForgeSuccessFloor.Value);
    }

    [Fact]
    public void AClientOfAnOlderVersionIsRefused()
    {
        using var server = new Server(Locked);
        using var game = new Game(Client);
        // A second ConfigSync under the plugin's GUID claims version 1.0.0, so the server is
        // expected to refuse the connection.
        new ConfigSync(ForgingPotentialPlugin.ModGUID) { DisplayName = ForgingPotentialPlugin.ModName, CurrentVersion = "1.0.0" };
        string output = game.Run($"connect {server.Port}");
        Assert.Contains("Forging Potential: the client has version 1.0.0, but the server (version 1.1.0) requires at least 1.1.0. Connection refused.", output);
        Assert.Empty(ZNet.instance.GetPeers());
        Assert.Equal(50f, ForgingPotentialPlugin.ForgeSuccessFloor.Value);
    }

    [Fact]
    public void WithTheLockOffTheClientKeepsItsOwnValues()
    {
        using var server = new Server(Locked.Replace("= true", "= false"));
        using var game = new Game(Client);
        game.Run($"connect {server.Port}");
        Assert.Single(ZNet.instance.GetPeers());
        Assert.Equal(50f, ForgingPotentialPlugin.ForgeSuccessFloor.Value);
    }

    [Fact]
    public void AChangeAtTheServerReachesAConnectedClient()
    {
        using var server = new Server(Locked);
        using var game = new Game(Client);
        game.Run($"connect {server.Port}");
        File.WriteAllText(server.ConfigPath, File.ReadAllText(server.ConfigPath).Replace("Forge chance minimum (%) = 80", "Forge chance minimum (%) = 90"));
        // Waits up to 40 s of wall time for the server to pick up the edited file and send the new
        // floor.
        Until(() => ForgingPotentialPlugin.ForgeSuccessFloor.Value == 90f, 40f);
        Assert.Equal(90f, ForgingPotentialPlugin.ForgeSuccessFloor.Value);
    }
}
