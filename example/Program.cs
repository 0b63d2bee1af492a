// The example host: does the host's part and no more. It starts the plugin through the loader's
// stand-in, builds the game's ObjectDB, the local player and the inventory GUI, then reads the player's
// actions from standard input, one a line, and runs frames between them. With --server <port> it is
// a dedicated server instead, listening on the loopback address and running frames in real time.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Bootstrap;
using ForgingPotential;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Runs the dedicated server when the arguments are exactly "--server" and a port. Otherwise it
    /// runs a client that reads commands until standard input ends or Run returns false on quit.
    /// </summary>
    public static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--server")
        {
            Host.RunServer(int.Parse(args[1]));
            return;
        }
        // The plugin's process filter is checked against this name, and only this name gets a
        // player and an inventory GUI.
        var host = new Host("valheim.exe");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                // A FormatException or OverflowException from the number parsing in Run, or a
                // SocketException, is reported and the next line is read; any other exception ends
                // the program.
                if (!host.Run(line)) break;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is SocketException)
            {
                Console.WriteLine($"Can't use '{line}': {e.Message}");
            }
        }
    }
}

public class Host
{
    public const float FrameTime = 0.02f;

    private readonly ObjectDB m_objectDB;
    private readonly Player m_player;
    private readonly InventoryGui m_gui;
    private GameObject m_station;

    public Host(string processName)
    {
        // The loader's object is active, so the plugin's Awake runs here, before any of the game
        // objects below exist.
        Chainloader.LoadPlugin(typeof(ForgingPotentialPlugin), processName);
        var main = new GameObject("_GameMain");
        // While _GameMain is inactive, AddComponent defers Awake, so ObjectDB, ZNetScene and ZNet
        // wake at SetActive(true), in that order, with m_items and m_prefabs already filled.
        main.SetActive(false);
        m_objectDB = main.AddComponent<ObjectDB>();
        m_objectDB.m_items.Add(Prefab("SwordIron", "$item_sword_iron", 4));
        m_objectDB.m_items.Add(Prefab("ArmorIronChest", "$item_chest_iron", 4));
        m_objectDB.m_items.Add(Prefab("Wood", "$item_wood", 1));
        // Eight tiers times two kinds give 16 idols after the three plain items; tier 3 Armor, for
        // example, is Upgrader3Armor with shared name $item_upgrader3armor.
        for (int tier = 0; tier <= 7; tier++)
        {
            foreach (string kind in new[] { "Weapon", "Armor" })
            {
                var idol = Prefab($"Upgrader{tier}{kind}", $"$item_upgrader{tier}{kind.ToLowerInvariant()}", 1);
                idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0.5f;
                idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance = 0.5f;
                m_objectDB.m_items.Add(idol);
            }
        }
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(m_objectDB.m_items);
        main.AddComponent<ZNet>();
        main.SetActive(true);
        // The server gets neither, and RunServer never calls Run, whose commands use them.
        if (processName == "valheim.exe")
        {
            m_player = new GameObject("Player").AddComponent<Player>();
            m_gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        }
        Engine.RunFrame(FrameTime);
    }

    // A prefab is an inactive object: an asset outside the scene.
    private static GameObject Prefab(string name, string sharedName, int maxQuality)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = sharedName;
        shared.m_maxQuality = maxQuality;
        return go;
    }

    /// <summary>
    /// Never returns. The Host made here isn't kept, and its objects stay in the engine's list.
    /// Each frame gets the real time since the last restart, about the 20 ms sleep; the time spent
    /// inside RunFrame is left out, since the restart follows it.
    /// </summary>
    public static void RunServer(int port)
    {
        new Host("valheim_server.exe");
        ZNet.instance.StartServer(port);
        Console.WriteLine($"Server listening on 127.0.0.1:{port}");
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Thread.Sleep(20);
            Engine.RunFrame((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
        }
    }

    /// <summary>
    /// Sums FrameTime until the total reaches seconds: 1 runs about 50 frames (float rounding can
    /// add one), and zero or less runs none.
    /// </summary>
    public static void RunFor(float seconds)
    {
        for (float t = 0f; t < seconds; t += FrameTime) Engine.RunFrame(FrameTime);
    }

    /// <summary>
    /// Returns the first inventory item whose m_shared is the very object held by the prefab,
    /// compared by reference, or null when there is none.
    /// </summary>
    private ItemDrop.ItemData FindItem(string prefab)
    {
        var shared = m_objectDB.GetItemPrefab(prefab)?.GetComponent<ItemDrop>().m_itemData.m_shared;
        return m_player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared == shared);
    }

    // Plays one line; false ends the session.
    public bool Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing argument gives the fallback; one that isn't an integer throws, for Main to
        // report.
        int Arg(int i, int fallback) => a.Length > i ? int.Parse(a[i], CultureInfo.InvariantCulture) : fallback;
        switch (a.FirstOrDefault())
        {
            case null:
                return true;
            case "quit":
                return false;
            // Destroy on null does nothing, and the old station goes only at the end of this
            // command's frame; "station" alone leaves the player with none.
            case "station":
                UnityEngine.Object.Destroy(m_station);
                m_station = null;
                if (a.Length > 1)
                {
                    m_station = new GameObject(a[1]);
                    m_station.AddComponent<CraftingStation>().m_name = "$piece_" + a[1];
                }
                m_player.SetCraftingStation(m_station?.GetComponent<CraftingStation>());
                break;
            // "give SwordIron 1 3" adds one iron sword of quality 3; stack and quality default to
            // 1.
            case "give" when a.Length > 1:
                var prefab = m_objectDB.GetItemPrefab(a[1]);
                if (prefab == null)
                {
                    Console.WriteLine("No such item: " + a[1]);
                    return true;
                }
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = Arg(2, 1);
                item.m_quality = Arg(3, 1);
                m_player.GetInventory().AddItem(item);
                break;
            // The item to upgrade must be carried, but the idol only has to be a known prefab; the
            // recipe asks for one idol.
            case "craft" when a.Length > 2:
                var upgrade = FindItem(a[1]);
                var idol = m_objectDB.GetItemPrefab(a[2]);
                if (upgrade == null || idol == null)
                {
                    Console.WriteLine($"Not in the inventory: {(upgrade == null ? a[1] : a[2])}");
                    return true;
                }
                m_gui.m_craftRecipe = new Recipe
                {
                    m_item = m_objectDB.GetItemPrefab(a[1]).GetComponent<ItemDrop>(),
                    m_resources = new[] { new Piece.Requirement { m_resItem = idol.GetComponent<ItemDrop>(), m_amount = 1 } }
                };
                m_gui.m_craftUpgradeItem = upgrade;
                m_gui.OnCraftPressed();
                RunFor(m_gui.m_craftDuration);
                break;
            // The key counts as pressed only in the frame that ends this command, as each frame
            // clears the pressed keys at its end.
            case "alt":
                Input.PressKey(KeyCode.LeftAlt);
                break;
            case "button":
                Console.WriteLine(m_gui.GetComponentsInChildren<Text>(true).First().text);
                break;
            case "tooltip" when a.Length > 1:
                Console.WriteLine(FindItem(a[1])?.GetTooltip() ?? "Not in the inventory: " + a[1]);
                break;
            case "inv":
                foreach (var i in m_player.GetInventory().GetAllItems())
                    Console.WriteLine($"{i.m_shared.m_name} quality={i.m_quality} stack={i.m_stack} {string.Join(" ", i.m_customData.Select(kv => kv.Key + "=" + kv.Value))}");
                // Inactive objects are left out, so the prefabs in ObjectDB aren't listed as lying
                // on the ground.
                foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    Console.WriteLine($"on the ground: {drop.name} stack={drop.m_itemData.m_stack} at {drop.transform.position}");
                break;
            case "wait" when a.Length > 1:
                RunFor(float.Parse(a[1], CultureInfo.InvariantCulture));
                break;
            // "kill Boar 3 boss" kills a level 3 boss two units along x from the player. The
            // object is active, so ZNetView wakes as it is added, before Character.
            case "kill" when a.Length > 1:
                var creature = new GameObject(a[1]);
                creature.transform.position = m_player.transform.position + new Vector3(2f, 0f, 0f);
                creature.AddComponent<ZNetView>();
                var character = creature.AddComponent<Character>();
                character.m_level = Arg(2, 1);
                character.m_boss = a.Length > 3 && a[3] == "boss";
                character.OnDeath();
                break;
            case "connect" when a.Length > 1:
                // Only the port is read. Game time still advances by FrameTime a frame, one game
                // second over the 50 frames.
                ZNet.instance.Connect(Arg(1, 0));
                // A second of real time, for the server to answer.
                for (int i = 0; i < 50; i++)
                {
                    Thread.Sleep(20);
                    Engine.RunFrame(FrameTime);
                }
                break;
            case "disconnect":
                // ConfigSync's postfix on Shutdown puts a client's own config values back.
                ZNet.instance.Shutdown();
                break;
            // Also reached by give, craft, tooltip, wait, kill and connect without enough words,
            // because their when guards fail; no frame runs.
            default:
                Console.WriteLine("Unknown command: " + line);
                return true;
        }
        Engine.RunFrame(FrameTime);
        return true;
    }
}
