// Stand-in for the game Valheim (assembly_valheim): items, inventory, the player, crafting stations and
// the inventory GUI's craft, the ObjectDB, creatures that die and leave ragdolls, and the net view and
// scene lookups; only the members that the plugin, ServerSync and the example call. Methods that the
// plugin patches and that other code calls directly are kept from being inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // An instantiated item gets its own data, as Unity's copy of a serialized field would be.
    private void Awake() => m_itemData = m_itemData.Clone();

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) =>
            $"{m_shared.m_name}\nQuality: {m_quality}/{m_shared.m_maxQuality}\nStack: {(stackOverride < 0 ? m_stack : stackOverride)}";

        public class SharedData
        {
            public string m_name = "";
            public int m_maxQuality = 1;
            public float m_upgradeChance = 1f;
            public float m_breakChance;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, item.m_stack);
            RemoveItem(item, n);
            amount -= n;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new Inventory();
    private CraftingStation m_currentStation;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public Inventory GetInventory() => m_inventory;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    /// <summary>
    /// Writes the message to the console, unlike the game's Player.Message, which shows it on
    /// screen through MessageHud.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = new List<GameObject>(other.m_items);

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(go => go.name == name);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_craftDuration = 2f;
    private float m_craftTimer = -1f;
    private Text m_craftButtonLabel;

    private void Awake()
    {
        instance = this;
        var button = new GameObject("CraftButton");
        button.transform.SetParent(transform);
        m_craftButtonLabel = button.AddComponent<Text>();
    }

    public void OnCraftPressed()
    {
        if (m_craftRecipe != null && m_craftTimer < 0f) m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null) UpdateRecipe(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        var station = player.GetCurrentCraftingStation();
        m_craftButtonLabel.text = station != null && station.m_name == "$piece_upgradestation" ? "Attempt Refinement" : "Craft";
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    // The game's craft of an upgrade: takes the requirements, then rolls each one's upgrade chance;
    // a failed roll rolls the break chance, and a break destroys the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        var item = m_craftUpgradeItem;
        var inventory = player.GetInventory();
        if (item == null || !inventory.GetAllItems().Contains(item)) return;
        if (m_craftRecipe.m_resources.Any(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        foreach (var r in m_craftRecipe.m_resources) inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        var failed = m_craftRecipe.m_resources.Select(r => r.m_resItem.m_itemData.m_shared)
            .FirstOrDefault(s => UnityEngine.Random.value >= s.m_upgradeChance);
        if (failed == null)
        {
            item.m_quality++;
            player.Message(MessageHud.MessageType.Center, "$msg_upgraded " + item.m_shared.m_name);
        }
        else if (UnityEngine.Random.value < failed.m_breakChance)
        {
            inventory.RemoveItem(item);
            player.Message(MessageHud.MessageType.Center, "$msg_broke " + item.m_shared.m_name);
        }
        else
        {
            player.Message(MessageHud.MessageType.Center, "$msg_upgradefailed " + item.m_shared.m_name);
        }
    }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    private void Update()
    {
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}

public class Character : MonoBehaviour
{
    public int m_level = 1;
    public bool m_boss;

    public int GetLevel() => m_level;

    public bool IsBoss() => m_boss;

    // Death leaves a ragdoll where the creature stood, and the creature goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        var ragdoll = new GameObject(name + "_ragdoll");
        ragdoll.transform.position = transform.position;
        ragdoll.AddComponent<Ragdoll>();
        Destroy(gameObject);
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_owner = true;

    /// <summary>
    /// True whenever the component still exists, unlike the game's ZNetView.IsValid, which also
    /// needs a valid ZDO attached.
    /// </summary>
    public bool IsValid() => this;

    public bool IsOwner() => m_owner;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(go => go.name == name);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
