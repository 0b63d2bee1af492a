/*
 * Runs the example host inside the test process for one test, in a fresh temporary working folder,
 * with an optional config file written where the plugin reads it and the console captured. Dispose
 * destroys every game object and restores the console; tests run one at a time because the
 * console, working folder and static instances are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The example host in this process, in a working folder of its own, with the console captured.
public sealed class Game : IDisposable
{
    /// <summary>
    /// Read once when the class first loads, before any Game redirects the console.
    /// </summary>
    private static readonly TextWriter Stdout = Console.Out;
    private readonly StringWriter m_out = new StringWriter();

    public readonly Host Host;

    public Game(string config = null)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("fp-").FullName);
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        Console.SetOut(m_out);
        Host = new Host("valheim.exe");
    }

    public static string ConfigPath => Path.GetFullPath("BepInEx/config/evrevo.ForgingPotential.cfg");

    public static Inventory Inventory => Player.m_localPlayer.GetInventory();

    public static ItemDrop.ItemData Item(string sharedName) => Inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == sharedName);

    public static ItemDrop[] Ground => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);

    public string Output => m_out.ToString();

    // Plays the lines and returns what they printed.
    public string Run(params string[] lines)
    {
        // Output is taken from this offset on, so only what these lines printed is returned.
        int start = m_out.GetStringBuilder().Length;
        foreach (string line in lines) Host.Run(line);
        return m_out.ToString().Substring(start);
    }

    public void Dispose()
    {
        foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(go);
        Engine.RunFrame(0f);
        Console.SetOut(Stdout);
    }
}
