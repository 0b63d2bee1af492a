/*
 * Adds a risk score to each upgradeable item and uses it to set the odds of refining that item at
 * the upgrade station. It also makes creatures drop idols when they die. A prefix on the game's
 * DoCrafting reads the item's risk from its custom data, turns it into a success percent through
 * the plugin, and writes that percent into every idol's upgrade and break chances before the game
 * rolls. The matching postfix finds the item as it exists after the craft and raises its risk if
 * its quality went up. The _pending fields carry state from prefix to postfix, so the two must run
 * in that order around one craft. ALT switches the station into repair mode, where one idol is
 * spent to lower the risk instead. Death patches roll idol drops by boss, mob or wooden tables,
 * and usually hand them to the nearest ragdoll one frame later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ForgingPotential
{
    static class ForgePatches
    {
        /// <summary>
        /// Custom-data key for the risk score, stored as an invariant-culture float string so it
        /// parses the same in any locale.
        /// </summary>
        private const string ForgeRiskKey = "fp_forge_risk";
        /// <summary>
        /// Older key holding a plain refinement count; only GetForgeRisk reads it, to migrate the
        /// count into a risk value.
        /// </summary>
        private const string ForgeCountKeyLegacy = "fp_forge_n";
        /// <summary>
        /// Custom-data key counting successful refinements of the item; it is raised by one on each
        /// upgrade the postfix detects.
        /// </summary>
        private const string ForgeTotalKey = "fp_forge_total";

        /// <summary>
        /// A kill of a MobIdolTable creature drops an idol when Random.Range(0, 100) is below this
        /// value, so 10 means about one kill in ten.
        /// </summary>
        private const float MobDropChancePercent = 10f;

        /// <summary>
        /// Snapshot of the item being refined, written by DoCrafting_Prefix and read by
        /// DoCrafting_Postfix; it is only meaningful while _pendingIsForge is true.
        /// </summary>
        static ItemDrop.ItemData _pendingForgeItem;
        static string _pendingItemName;
        static float _pendingRisk;
        static int _pendingQualityBefore;
        static int _pendingTotal;
        static bool _pendingIsForge;
        /// <summary>
        /// Every item in the player's inventory just before the craft; FindLiveItem skips these so
        /// it cannot mistake another held copy for the upgraded item.
        /// </summary>
        static List<ItemDrop.ItemData> _pendingItemsBefore;

        // ---- Refine / Repair toggle ----

        static bool _repairMode;
        /// <summary>
        /// Holds either a UI Text or another component with a writable string text property; it is
        /// dropped whenever the GUI closes or the station changes.
        /// </summary>
        static object _craftBtnTextObj;     // text component on the Forge button
        /// <summary>
        /// Frame number of the last ALT toggle, so the mode flips at most once per frame even if
        /// the check runs twice in that frame.
        /// </summary>
        static int _lastAltToggleFrame = -1;

        /// <summary>
        /// Reflection handle for the GUI's craft timer; the searched flag makes the lookup happen
        /// only once, even when the field is not found.
        /// </summary>
        static FieldInfo _craftTimerField;
        static bool _craftTimerFieldSearched;

        /// <summary>
        /// Both labels contain "Press [ALT]", which is how IsOurCraftButtonText later recognises
        /// the button whichever mode is showing.
        /// </summary>
        const string BtnRefine = "Attempt Refinement\n<color=white>(Press [ALT] to toggle)</color>";
        const string BtnRepair = "Repair\n<color=white>(Press [ALT] to toggle)</color>";

        /// <summary>
        /// Uses GetKeyDown, so it is true only on the frame either Alt key goes down; any exception
        /// from the input call counts as not pressed.
        /// </summary>
        static bool IsAltKeyDown()
        {
            try
            {
                return Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt);
            }
            catch { return false; }
        }

        // ------------------------------------------------------------
        // DoCrafting: record pre-state every Forge craft. Override odds only in Refine mode.
        // ------------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static bool DoCrafting_Prefix(InventoryGui __instance)
        {
            // Everything is cleared first so that a postfix after a skipped or non-forge craft
            // sees _pendingIsForge false and does nothing.
            _pendingIsForge = false;
            _pendingForgeItem = null;
            _pendingItemName = null;
            _pendingRisk = 0f;
            _pendingQualityBefore = 0;
            _pendingTotal = 0;
            _pendingItemsBefore = null;

            try
            {
                if (!ForgingPotentialPlugin.IsProgressiveForgeEnabled())
                {
                    return true;
                }

                if (!IsForgeOfPotentialStation())
                {
                    return true;
                }

                var item = ResolveCraftItem(__instance);
                if (item == null)
                {
                    return true;
                }

                // Returning false makes Harmony skip the game's DoCrafting, so no upgrade roll
                // happens; the postfix still runs but returns at once because _pendingIsForge is
                // false.
                if (_repairMode)
                {
                    TryRepairOdds(__instance, item);
                    return false;
                }

                // The inventory as it was before the craft: besides the item itself, only an item
                // the game adds in its place can be the upgraded one.
                _pendingItemsBefore = new List<ItemDrop.ItemData>(Player.m_localPlayer.GetInventory().GetAllItems());
                // The flag is set only after the pre-craft inventory copy exists, so the postfix
                // never runs its search without that list.
                _pendingIsForge = true;
                _pendingForgeItem = item;
                _pendingItemName = item.m_shared != null ? item.m_shared.m_name : null;
                _pendingQualityBefore = item.m_quality;
                _pendingRisk = GetForgeRisk(item);
                _pendingTotal = GetForgeTotalStored(item);

                // The percent is written into the idols before the game's own craft code runs and
                // rolls. For example, 75% gives an upgrade chance of 0.75 and a break chance of 1.
                float percent = ForgingPotentialPlugin.GetSuccessPercent(_pendingRisk);
                SetIdolChancesFromPercent(percent);
                ForgingPotentialPlugin.LogIfEnabled(
                    string.Format("FoP refine '{0}' q={1} risk={2:0.#} success={3:0}%",
                        _pendingItemName, _pendingQualityBefore, _pendingRisk, percent));
            }
            catch (Exception ex)
            {
                // After an exception the method still returns true, so the game's craft runs with
                // whatever idol chances were last written.
                ForgingPotentialPlugin.LogIfEnabled("DoCrafting prefix: " + ex.Message);
            }

            return true;
        }

        // ------------------------------------------------------------
        // DoCrafting: restore odds + update risk on upgrade.
        // ------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static void DoCrafting_Postfix(InventoryGui __instance)
        {
            try
            {
                // Only a craft that the prefix recorded as a refinement at this station gets its
                // risk updated here.
                if (!_pendingIsForge)
                {
                    return;
                }

                if (!ForgingPotentialPlugin.IsProgressiveForgeEnabled())
                {
                    return;
                }

                // Local copies are taken because the finally block clears the shared pending
                // fields.
                float baseRisk = _pendingRisk;
                int qBefore = _pendingQualityBefore;

                Player player = Player.m_localPlayer;

                // The game may swap the item instance during an upgrade. The first search looks
                // for the name at exactly one tier higher, then falls back to any item with the
                // same name; another item held before the craft is never taken. Only a quality
                // greater than qBefore counts as a success; for example, q=2 before and q=3 after
                // adds one refine step.
                var upgraded = FindLiveItem(_pendingItemName, _pendingForgeItem, qBefore + 1);
                if (upgraded == null)
                {
                    upgraded = FindLiveItem(_pendingItemName, _pendingForgeItem);
                }

                if (upgraded != null && upgraded.m_quality > qBefore)
                {
                    // Each success adds one refine step and then clamps to the cap. For example,
                    // with a step of 10 and a cap of 50, risk 45 becomes 55 and is clamped to 50.
                    float newRisk = baseRisk + ForgingPotentialPlugin.GetRefineStep();
                    float cap = ForgingPotentialPlugin.GetMaxRiskPoints();
                    if (newRisk > cap)
                    {
                        newRisk = cap;
                    }

                    // The total is built from the value read before the craft, not from the live
                    // item, so data on a replaced instance is carried over.
                    int newTotal = _pendingTotal + 1;
                    SetForgeRisk(upgraded, newRisk);
                    SetForgeTotal(upgraded, newTotal);
                    // When the game swapped instances, both the old and the new instance get the
                    // new values, so whichever one survives keeps the risk and total.
                    if (_pendingForgeItem != null && !ReferenceEquals(_pendingForgeItem, upgraded))
                    {
                        SetForgeRisk(_pendingForgeItem, newRisk);
                        SetForgeTotal(_pendingForgeItem, newTotal);
                    }

                    ForgingPotentialPlugin.LogIfEnabled(string.Format(
                        "FoP total {0}→{1}, risk {2:0.#}→{3:0.#} on '{4}'",
                        _pendingTotal, newTotal, baseRisk, newRisk, _pendingItemName));

                    if (player != null)
                    {
                        // The tier shown is the live item's quality after the craft, not qBefore +
                        // 1.
                        player.Message(MessageHud.MessageType.Center, string.Format("Upgraded to Tier {0}!", upgraded.m_quality));
                    }
                }
            }
            catch (Exception ex)
            {
                ForgingPotentialPlugin.LogIfEnabled("DoCrafting postfix: " + ex.Message);
            }
            finally
            {
                // Only the flag, item, name and inventory copy are reset here; risk, quality and
                // total stay as they are until the next prefix, but nothing reads them while the
                // flag is false.
                _pendingIsForge = false;
                _pendingForgeItem = null;
                _pendingItemName = null;
                _pendingItemsBefore = null;
            }
        }

        // ------------------------------------------------------------
        // Repair Odds: lowers risk by the repair step. Requires a matching idol in inventory.
        // ------------------------------------------------------------

        private static void TryRepairOdds(InventoryGui gui, ItemDrop.ItemData item)
        {
            // Runs in place of the game's craft when repair mode is on. It spends one idol and
            // lowers the stored risk by the plugin's repair step.
            Player player = Player.m_localPlayer;
            if (player == null || item == null)
            {
                return;
            }

            // Nothing to repair: no cost
            float risk = GetForgeRisk(item);
            // Risk 0 already gives the best odds, so the method returns before any idol is taken.
            if (risk <= 0f)
            {
                player.Message(MessageHud.MessageType.Center, "Odds already at maximum (100%)");
                return;
            }

            // The idol is taken before the risk changes; if none can be taken, the risk stays
            // exactly as it was.
            if (!TryConsumeOneIdol(gui, player))
            {
                player.Message(MessageHud.MessageType.Center, "Requires a matching idol to repair");
                return;
            }

            // The result is floored at 0. For example, risk 5 with a repair step of 10 becomes 0,
            // not -5. SetForgeRisk also clamps it to the cap.
            float newRisk = Math.Max(0f, risk - ForgingPotentialPlugin.GetRepairStep());
            SetForgeRisk(item, newRisk);

            float pct = ForgingPotentialPlugin.GetSuccessPercent(newRisk);
            player.Message(MessageHud.MessageType.Center, string.Format("Repaired to {0:0}%", pct));
            ForgingPotentialPlugin.LogIfEnabled(string.Format(
                "FoP REPAIR '{0}' risk {1:0.#}→{2:0.#} ({3:0}%)",
                item.m_shared?.m_name, risk, newRisk, pct));
        }

        // Consume exactly 1 matching idol, regardless of refine/repair quality tier.
        private static bool TryConsumeOneIdol(InventoryGui gui, Player pl)
        {
            try
            {
                var inv = pl.GetInventory();
                if (inv == null) return false;

                // Finds the idol that the current recipe asks for: the first requirement whose
                // item prefab name contains "Upgrader" supplies the shared name to match. Two
                // field-name variants are tried for both the requirement list and the requirement
                // item.
                string requiredName = null;
                try
                {
                    object recipe = Traverse.Create(gui).Field("m_craftRecipe").GetValue();
                    if (recipe != null)
                    {
                        var t = recipe.GetType();
                        FieldInfo resField = t.GetField("m_resources", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                            ?? t.GetField("m_requirements", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        object resources = resField != null ? resField.GetValue(recipe) : null;
                        Array arr = resources as Array;
                        if (arr != null)
                        {
                            foreach (object r in arr)
                            {
                                if (r == null) continue;
                                var rt = r.GetType();
                                FieldInfo itemField = rt.GetField("m_resItem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                    ?? rt.GetField("m_item", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                var ri = itemField != null ? itemField.GetValue(r) as ItemDrop : null;
                                if (ri == null) continue;
                                var nm = ri.name ?? "";
                                if (nm.IndexOf("Upgrader", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                if (ri.m_itemData?.m_shared != null) requiredName = ri.m_itemData.m_shared.m_name;
                                break;
                            }
                        }
                    }
                }
                catch { }

                // An item counts as an idol when its shared name contains "upgrader" or "idol".
                // With a required name, only an exact match is taken; without one, the first idol
                // found is taken.
                ItemDrop.ItemData idol = null;
                foreach (var it in inv.GetAllItems())
                {
                    if (it?.m_shared == null) continue;
                    var sn = it.m_shared.m_name ?? "";
                    bool isIdol = sn.IndexOf("upgrader", StringComparison.OrdinalIgnoreCase) >= 0
                             || sn.IndexOf("idol", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isIdol) continue;
                    if (!string.IsNullOrEmpty(requiredName))
                    {
                        if (sn == requiredName) { idol = it; break; }
                    }
                    else { idol = it; break; }
                }
                if (idol == null) return false;
                // The two-argument RemoveItem is tried first; if it throws, the single-argument
                // overload is tried, and if that also throws no idol is counted as spent.
                try { inv.RemoveItem(idol, 1); }
                catch
                {
                    try { inv.RemoveItem(idol); } catch { return false; }
                }
                return true;
            }
            catch (Exception ex)
            {
                ForgingPotentialPlugin.LogIfEnabled("TryConsumeOneIdol: " + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------------
        // Forge UI: ALT key handling and button label.
        // ------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        static void InventoryGui_Update_FoPRepair_Postfix(InventoryGui __instance)
        {
            // Only this per-frame hook reads the ALT key; the recipe hook below only reapplies the
            // label.
            FoPUiTick(__instance, handleAlt: true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        static void InventoryGui_UpdateRecipe_FoPUi_Postfix(InventoryGui __instance, Player player, float dt)
        {
            // Reapplies the label after the game updates the recipe panel; ALT is not handled
            // here, so one key press is never seen twice.
            FoPUiTick(__instance, handleAlt: false);
        }

        static void FoPUiTick(InventoryGui gui, bool handleAlt)
        {
            if (gui == null)
            {
                return;
            }
            if (!ForgingPotentialPlugin.IsProgressiveForgeEnabled())
            {
                return;
            }

            try
            {
                // Closing the GUI or leaving the station always drops back to refine mode and
                // clears the cached text, so the next visit starts in refine mode and searches
                // again.
                if (!gui.isActiveAndEnabled || !IsForgeOfPotentialStation())
                {
                    if (_repairMode)
                    {
                        _repairMode = false;
                    }
                    _craftBtnTextObj = null;
                    return;
                }

                if (handleAlt)
                {
                    // No toggling while the craft timer runs, because DoCrafting_Prefix reads
                    // _repairMode when the craft completes and a mid-craft switch would change
                    // what it does.
                    bool crafting = IsCraftingInProgress(gui);
                    int frame = Time.frameCount;
                    if (!crafting && IsAltKeyDown() && frame != _lastAltToggleFrame)
                    {
                        _lastAltToggleFrame = frame;
                        _repairMode = !_repairMode;
                        var pl = Player.m_localPlayer;
                        if (pl != null)
                        {
                            pl.Message(MessageHud.MessageType.Center,
                                _repairMode ? "Repair active" : "Refinement active");
                        }
                    }
                }

                ApplyCraftButtonLabel(gui, _repairMode ? BtnRepair : BtnRefine);
            }
            catch { }
        }

        /// <summary>
        /// Matches either of this class's labels by substring: "Attempt Refinement", "Repair"
        /// together with "Press", or "Press [ALT]". Text the game writes on its own does not match.
        /// </summary>
        private static bool IsOurCraftButtonText(string cur)
        {
            if (string.IsNullOrEmpty(cur)) return false;
            if (cur.IndexOf("Attempt Refinement", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (cur.IndexOf("Repair", StringComparison.OrdinalIgnoreCase) >= 0 &&
                cur.IndexOf("Press", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (cur.IndexOf("Press [ALT]", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void ApplyCraftButtonLabel(InventoryGui gui, string label)
        {
            try
            {
                // The second check uses Unity's bool conversion, which is false for a destroyed
                // component even though the C# reference is not null.
                var cached = _craftBtnTextObj as Text;
                if (cached != null && cached)
                {
                    // If the cached text no longer looks like one of these labels, the cache is
                    // dropped and the searches below run again.
                    if (IsOurCraftButtonText(cached.text) || cached.text == label)
                    {
                        if (cached.text != label) cached.text = label;
                        return;
                    }
                    _craftBtnTextObj = null;
                }
            }
            catch { _craftBtnTextObj = null; }

            try
            {
                // The search includes inactive children, and the first Text whose content matches
                // is cached and relabelled.
                Text[] ts = gui.GetComponentsInChildren<Text>(true);
                if (ts == null) return;
                foreach (var t in ts)
                {
                    if (t == null || string.IsNullOrEmpty(t.text)) continue;
                    if (!IsOurCraftButtonText(t.text)) continue;
                    _craftBtnTextObj = t;
                    t.text = label;
                    return;
                }
            }
            catch { }

            // Fallback: any other text-like component with a writable text property.
            try
            {
                // Fallback for other text components: any component whose type name contains
                // "Text" and whose writable string text property holds one of these labels.
                Component[] comps = gui.GetComponentsInChildren<Component>(true);
                foreach (var c in comps)
                {
                    if (c == null || c is Text) continue;
                    var tn = c.GetType().Name;
                    if (tn.IndexOf("Text", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var pi = c.GetType().GetProperty("text");
                    if (pi == null || pi.PropertyType != typeof(string) || !pi.CanWrite) continue;
                    string cur = pi.GetValue(c, null) as string;
                    if (!IsOurCraftButtonText(cur)) continue;
                    _craftBtnTextObj = c;
                    pi.SetValue(c, label, null);
                    return;
                }
            }
            catch { }
        }

        // ------------------------------------------------------------
        // Prefer live inventory reference after crafting (item pointer can change).
        // ------------------------------------------------------------

        private static ItemDrop.ItemData FindLiveItem(string sharedName, ItemDrop.ItemData fallback, int expectedQuality = -1)
        {
            // Returns an inventory item with the given shared name. The original reference wins at
            // once. Items held before the craft are skipped. A new item at expectedQuality is
            // returned at once; otherwise the last new match is used, and if there is none, the
            // fallback.
            try
            {
                var inv = Player.m_localPlayer?.GetInventory();
                if (inv != null && !string.IsNullOrEmpty(sharedName))
                {
                    ItemDrop.ItemData match = null;
                    foreach (var it in inv.GetAllItems())
                    {
                        if (it?.m_shared == null)
                        {
                            continue;
                        }
                        if (it.m_shared.m_name != sharedName)
                        {
                            continue;
                        }

                        // Returns the original even if its quality did not change; the postfix
                        // then compares quality with qBefore to decide success.
                        if (fallback != null && ReferenceEquals(it, fallback))
                        {
                            return it;
                        }
                        // With no pre-craft copy, nothing is excluded and any same-named item can
                        // match.
                        if (_pendingItemsBefore != null && _pendingItemsBefore.Contains(it))
                        {
                            continue;
                        }

                        // For example, before the craft the inventory holds A at q=2; the game
                        // removes A and adds B at q=3. A is gone, B is not in the list, and B's
                        // quality equals 3, so B is returned.
                        if (expectedQuality > 0 && it.m_quality == expectedQuality)
                        {
                            return it;
                        }

                        match = it;
                    }

                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            catch { }

            return fallback;
        }

        // ------------------------------------------------------------
        // Idol odds: must patch runtime shared.m_upgradeChance / m_breakChance
        // (recipe amount alone does not drive break/upgrade roll).
        // ------------------------------------------------------------

        private static void SetIdolChancesFromPercent(float pct)
        {
            // The percent becomes a 0..1 upgrade chance. The break chance is 0 only when the
            // upgrade chance reaches 1 and is 1 otherwise. For example, 62.5 gives 0.625 and 1;
            // 120 gives 1 and 0.
            float upgrade = Mathf.Clamp01(pct / 100f);
            float breakChance = upgrade >= 1f ? 0f : 1f;

            var db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }

            // Every registered item goes through PatchUpgraderItem, which ignores anything not
            // named like an idol.
            if (db.m_items != null)
            {
                foreach (var go in db.m_items)
                {
                    PatchUpgraderItem(go, upgrade, breakChance);
                }
            }

            // The named weapon and armor idols are looked up as well; both arrays have eight
            // entries, so index t is the same tier in each. An idol reached twice just gets the
            // same values again.
            for (int t = 0; t < BattlePrefabs.Length; t++)
            {
                PatchUpgraderItem(db.GetItemPrefab(BattlePrefabs[t]), upgrade, breakChance);
                PatchUpgraderItem(db.GetItemPrefab(ArmorPrefabs[t]), upgrade, breakChance);
            }
        }

        /// <summary>
        /// Writes the chances into the idol prefab's shared item data by reflection. Each field is
        /// set only if it exists and is a float, so a missing field is skipped without error.
        /// </summary>
        private static void PatchUpgraderItem(GameObject go, float upgrade, float breakChance)
        {
            if (go == null)
            {
                return;
            }

            var n = go.name ?? "";
            if (n.IndexOf("Upgrader", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            var id = go.GetComponent<ItemDrop>();
            if (id == null || id.m_itemData?.m_shared == null)
            {
                return;
            }

            var shared = id.m_itemData.m_shared;
            var sharedType = shared.GetType();
            var upgradeField = AccessTools.Field(sharedType, "m_upgradeChance");
            if (upgradeField != null && upgradeField.FieldType == typeof(float))
            {
                upgradeField.SetValue(shared, upgrade);
            }

            var breakField = AccessTools.Field(sharedType, "m_breakChance");
            if (breakField != null && breakField.FieldType == typeof(float))
            {
                breakField.SetValue(shared, breakChance);
            }
        }

        // ------------------------------------------------------------
        // Forge odds indicator in item tooltip.
        // ------------------------------------------------------------

        public static void ItemData_GetTooltip_Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            // Uses Harmony's postfix signature, with the tooltip text passed by ref, but has no
            // patch attribute of its own here.
            try
            {
                if (!ForgingPotentialPlugin.IsProgressiveForgeEnabled())
                {
                    return;
                }
                if (ForgingPotentialPlugin.ShowForgeTooltip == null
                    || !ForgingPotentialPlugin.ShowForgeTooltip.Value)
                {
                    return;
                }

                if (__instance == null || string.IsNullOrEmpty(__result))
                {
                    return;
                }

                var shared = __instance.m_shared;
                // Only items whose max quality is above 1, meaning items that can be upgraded at
                // all, get the line.
                if (shared == null || shared.m_maxQuality <= 1)
                {
                    return;
                }

                // Does nothing if the line is already in the text, so the chance never appears
                // twice in one tooltip.
                if (__result.IndexOf("Forge refinement chance:", StringComparison.Ordinal) >= 0)
                {
                    return;
                }

                float risk = GetForgeRisk(__instance);
                float pct = ForgingPotentialPlugin.GetSuccessPercent(risk);
                __result += "\nForge refinement chance: <color=orange>" + pct.ToString("0") + "%</color>";
            }
            catch { }
        }

        // ------------------------------------------------------------
        // Belt-and-braces for idols
        // ------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ObjectDB_Awake_Postfix(ObjectDB __instance)
        {
            // Both ObjectDB hooks set every idol to a certain upgrade and no break, so idols
            // behave as plain upgrades until a refine at this station overwrites the odds.
            if (!ForgingPotentialPlugin.IsProgressiveForgeEnabled()) return;
            try { EnsureIdolChances(__instance); }
            catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void ObjectDB_CopyOtherDB_Postfix(ObjectDB __instance)
        {
            if (!ForgingPotentialPlugin.IsProgressiveForgeEnabled()) return;
            try { EnsureIdolChances(__instance); }
            catch { }
        }

        /// <summary>
        /// Makes the "initialized" log line appear once per session, however many times ObjectDB is
        /// set up or copied.
        /// </summary>
        private static bool _idolLogOnce;

        /// <summary>
        /// Counts idol prefabs where at least one chance field was written; an idol reached through
        /// both m_items and the name arrays is counted twice.
        /// </summary>
        private static void EnsureIdolChances(ObjectDB db)
        {
            if (db == null) return;

            int patched = 0;
            if (db.m_items != null)
            {
                foreach (var go in db.m_items)
                {
                    PatchIdolRecipeChance(go, ref patched);
                }
            }

            for (int t = 0; t < BattlePrefabs.Length; t++)
            {
                PatchIdolRecipeChance(db.GetItemPrefab(BattlePrefabs[t]), ref patched);
                PatchIdolRecipeChance(db.GetItemPrefab(ArmorPrefabs[t]), ref patched);
            }

            if (!_idolLogOnce)
            {
                ForgingPotentialPlugin.LogIfEnabled("Idol chance fields initialized on " + patched + " items.");
                _idolLogOnce = true;
            }
        }

        /// <summary>
        /// Like PatchUpgraderItem but with fixed values, an upgrade chance of 1 and a break chance
        /// of 0, and it reports through the counter whether either field was found.
        /// </summary>
        private static void PatchIdolRecipeChance(GameObject go, ref int patched)
        {
            if (go == null)
            {
                return;
            }

            var n = go.name ?? "";
            if (n.IndexOf("Upgrader", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            var id = go.GetComponent<ItemDrop>();
            if (id == null || id.m_itemData?.m_shared == null)
            {
                return;
            }

            var shared = id.m_itemData.m_shared;
            var sharedType = shared.GetType();
            bool any = false;

            var upgradeField = AccessTools.Field(sharedType, "m_upgradeChance");
            if (upgradeField != null && upgradeField.FieldType == typeof(float))
            {
                upgradeField.SetValue(shared, 1f);
                any = true;
            }

            var breakField = AccessTools.Field(sharedType, "m_breakChance");
            if (breakField != null && breakField.FieldType == typeof(float))
            {
                breakField.SetValue(shared, 0f);
                any = true;
            }

            if (any)
            {
                patched++;
            }
        }

        // ------------------------------------------------------------
        // Station, craft state and per-item forge data.
        // ------------------------------------------------------------

        private static bool IsForgeOfPotentialStation()
        {
            // Decides whether the player's current crafting station is the upgrade station, first
            // by game-object name and then by the station's m_name.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null)
            {
                return false;
            }

            string goName = station.gameObject != null ? (station.gameObject.name ?? "") : "";
            // The "(Clone)" suffix is cut only when it is not at the very start of the name; the
            // checks below are substring checks either way.
            int cloneIdx = goName.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (cloneIdx > 0)
            {
                goName = goName.Substring(0, cloneIdx).Trim();
            }

            // "AncientUpgradeStation" already contains "upgradestation" when case is ignored, so
            // the first test accepts it too.
            if (goName.IndexOf("upgradestation", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (goName.IndexOf("AncientUpgradeStation", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            string stationName = station.m_name ?? "";
            // Any station whose m_name contains "potential", in any letter case, also counts.
            if (stationName.IndexOf("$piece_upgradestation", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (stationName.IndexOf("potential", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool IsCraftingInProgress(InventoryGui gui)
        {
            if (gui == null)
            {
                return false;
            }

            try
            {
                // The field is looked up only once. If it is missing or not a float, crafting is
                // never reported as in progress, so ALT always toggles.
                if (!_craftTimerFieldSearched)
                {
                    _craftTimerFieldSearched = true;
                    _craftTimerField = typeof(InventoryGui).GetField("m_craftTimer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }

                if (_craftTimerField == null || _craftTimerField.FieldType != typeof(float))
                {
                    return false;
                }

                float timer = (float)_craftTimerField.GetValue(gui);
                return timer > 0f;
            }
            catch { return false; }
        }

        private static ItemDrop.ItemData ResolveCraftItem(InventoryGui gui)
        {
            try
            {
                // Tries four places in order: the upgrade item, the craft item, the dragged item,
                // and finally an item field on the recipe. Each sits in its own try, so a missing
                // field just moves on to the next.
                var upgradeItem = Traverse.Create(gui).Field("m_craftUpgradeItem").GetValue() as ItemDrop.ItemData;
                if (upgradeItem != null) return upgradeItem;
            }
            catch { }

            try
            {
                var craftItem = Traverse.Create(gui).Field("m_craftItem").GetValue() as ItemDrop.ItemData;
                if (craftItem != null) return craftItem;
            }
            catch { }

            try
            {
                var dragItem = Traverse.Create(gui).Field("m_dragItem").GetValue() as ItemDrop.ItemData;
                if (dragItem != null) return dragItem;
            }
            catch { }

            try
            {
                object recipe = Traverse.Create(gui).Field("m_craftRecipe").GetValue();
                if (recipe != null)
                {
                    FieldInfo itemField = AccessTools.Field(recipe.GetType(), "m_item")
                        ?? AccessTools.Field(recipe.GetType(), "m_itemData");
                    var recipeItem = (itemField != null ? itemField.GetValue(recipe) : null) as ItemDrop.ItemData;
                    if (recipeItem != null) return recipeItem;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns 0 for a missing item, missing data or an unreadable value. Note that
        /// GetCustomData may attach an empty dictionary even here.
        /// </summary>
        private static float GetForgeRisk(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return 0f;
            }

            try
            {
                var data = GetCustomData(item);
                if (data == null)
                {
                    return 0f;
                }

                string riskText;
                float risk;
                // A valid, non-negative stored risk is clamped to the current cap on read but is
                // not written back, so lowering the cap does not change the stored value.
                if (data.TryGetValue(ForgeRiskKey, out riskText)
                    && float.TryParse(riskText, NumberStyles.Float, CultureInfo.InvariantCulture, out risk)
                    && risk >= 0f)
                {
                    float cap = ForgingPotentialPlugin.GetMaxRiskPoints();
                    if (risk > cap)
                    {
                        risk = cap;
                    }
                    return risk;
                }

                // Legacy: derive risk from old refinement count
                string countText;
                int count;
                // Legacy migration: a count of 3 with a refine step of 10 becomes risk 30 and is
                // saved under the new key. The old key stays, but the new key wins from then on.
                if (data.TryGetValue(ForgeCountKeyLegacy, out countText) && int.TryParse(countText, out count) && count > 0)
                {
                    float migrated = count * ForgingPotentialPlugin.GetRefineStep();
                    data[ForgeRiskKey] = migrated.ToString(CultureInfo.InvariantCulture);
                    return migrated;
                }
            }
            catch { }

            return 0f;
        }

        private static void SetForgeRisk(ItemDrop.ItemData item, float risk)
        {
            if (item == null)
            {
                return;
            }

            // Every write lands in the range 0 to the cap, so values read back later are already
            // in range.
            if (risk < 0f)
            {
                risk = 0f;
            }

            float cap = ForgingPotentialPlugin.GetMaxRiskPoints();
            if (risk > cap)
            {
                risk = cap;
            }

            try
            {
                var data = GetCustomData(item);
                if (data != null)
                {
                    data[ForgeRiskKey] = risk.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }
        }

        private static int GetForgeTotalStored(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return 0;
            }

            try
            {
                var data = GetCustomData(item);
                string totalText;
                int total;
                // Missing, unparsable or negative totals all read as 0, so the first success
                // stores 1.
                if (data != null && data.TryGetValue(ForgeTotalKey, out totalText) && int.TryParse(totalText, out total) && total >= 0)
                {
                    return total;
                }
            }
            catch { }

            return 0;
        }

        private static void SetForgeTotal(ItemDrop.ItemData item, int count)
        {
            // Negative counts are ignored and leave any stored total unchanged.
            if (item == null || count < 0)
            {
                return;
            }

            try
            {
                var data = GetCustomData(item);
                if (data != null)
                {
                    data[ForgeTotalKey] = count.ToString();
                }
            }
            catch { }
        }

        /// <summary>
        /// Gets the item's m_customData dictionary by reflection on every call. When the field is
        /// null, a new dictionary is created and assigned, so later writes stay on the item.
        /// </summary>
        private static Dictionary<string, string> GetCustomData(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            try
            {
                FieldInfo field = typeof(ItemDrop.ItemData).GetField("m_customData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    field = AccessTools.Field(typeof(ItemDrop.ItemData), "m_customData");
                }
                if (field == null)
                {
                    // When there is no such field, this returns null, and every risk and total
                    // read then returns 0 while every write does nothing.
                    return null;
                }

                var existing = field.GetValue(item) as Dictionary<string, string>;
                if (existing != null)
                {
                    return existing;
                }

                var created = new Dictionary<string, string>();
                field.SetValue(item, created);
                return created;
            }
            catch { return null; }
        }

        // Idol prefab names (ObjectDB.GetItemPrefab expects these names)
        private static readonly string[] BattlePrefabs =
        {
            "Upgrader0Weapon", "Upgrader1Weapon", "Upgrader2Weapon", "Upgrader3Weapon",
            "Upgrader4Weapon", "Upgrader5Weapon", "Upgrader6Weapon", "Upgrader7Weapon"
        };
        /// <summary>
        /// Index is the tier: entry t of this array and of BattlePrefabs is the idol for tier t,
        /// from 0 to 7. SpawnIdols refuses any tier outside that range.
        /// </summary>
        private static readonly string[] ArmorPrefabs =
        {
            "Upgrader0Armor", "Upgrader1Armor", "Upgrader2Armor", "Upgrader3Armor",
            "Upgrader4Armor", "Upgrader5Armor", "Upgrader6Armor", "Upgrader7Armor"
        };

        /// <summary>
        /// Maps boss prefab names, ignoring case, to the idol tier they drop. The tier is used
        /// directly as an index into the two prefab arrays.
        /// </summary>
        private static readonly Dictionary<string, int> BossTier =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Eikthyr", 0 },
            { "gd_king", 1 },
            { "Bonemass", 2 },
            { "Dragon", 3 },
            { "GoblinKing", 4 },
            { "SeekerQueen", 5 },
            { "Fader", 6 },
            { "FrozenKing_p3", 7 },
        };

        /// <summary>
        /// Each named creature gives one idol tier and whether it drops the weapon idol (true) or
        /// the armor idol (false); each tier from 1 to 7 has one of each.
        /// </summary>
        private static readonly Dictionary<string, MobIdol> MobIdolTable =
            new Dictionary<string, MobIdol>(StringComparer.OrdinalIgnoreCase)
        {
            { "Troll",           new MobIdol(1, true) },
            { "Bjorn",           new MobIdol(1, false) },
            { "Abomination",     new MobIdol(2, true) },
            { "Writhan",         new MobIdol(2, false) },
            { "Fenring",         new MobIdol(3, true) },
            { "StoneGolem",      new MobIdol(3, false) },
            { "GoblinBrute",     new MobIdol(4, true) },
            { "GoblinShaman",    new MobIdol(4, false) },
            { "Gjall",           new MobIdol(5, true) },
            { "SeekerBrute",     new MobIdol(5, false) },
            { "FallenValkyrie",  new MobIdol(6, true) },
            { "Morgen",          new MobIdol(6, false) },
            { "Barka",           new MobIdol(7, true) },
            { "JotunWitch",      new MobIdol(7, false) },
        };

        /// <summary>
        /// Drop chances in percent for creatures that drop tier-0 idols. For example, Greydwarf at
        /// 2 drops when a 0..100 roll is below 2.
        /// </summary>
        private static readonly Dictionary<string, float> WoodenIdolChances =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "Greyling",  1f },
            { "Greydwarf", 2f },
        };

        /// <summary>
        /// Tier and idol kind for one MobIdolTable entry; the default value, tier 0 and armor, is
        /// what TryResolveMob returns on a miss.
        /// </summary>
        private struct MobIdol
        {
            public readonly int Tier;
            public readonly bool IsBattle;
            public MobIdol(int tier, bool isBattle) { Tier = tier; IsBattle = isBattle; }
        }

        /// <summary>
        /// Rolls idol drops when a character dies. Bosses are checked first and, once matched,
        /// return without reaching the mob paths; wooden-idol creatures come next, then the mob
        /// table.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Character_OnDeath_IdolDrops_Postfix(Character __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // Skips the roll on any peer that neither owns the dead character's network view
                // nor is the server.
                if (!IsDeathDropAuthority(__instance))
                {
                    return;
                }

                string prefab = Utils.GetPrefabName(__instance.gameObject);
                if (string.IsNullOrEmpty(prefab))
                {
                    return;
                }

                Vector3 pos = __instance.transform.position;

                // The character's level is the multiplier, with a minimum of 1. For example, level
                // 3 triples every idol count below.
                int mult = GetStarAmountMultiplier(__instance);
                bool isBoss = false;
                try
                {
                    isBoss = __instance.IsBoss();
                }
                catch { }

                float dropChance;
                MobIdol mob;

                // Boss table first (never also run mob path)
                int bossTier = ResolveBossTier(prefab);

                // The boss path needs the config switch on, a tier found, and either the game's
                // boss flag or an exact table key. A substring match alone does not count unless
                // the game flags the character as a boss.
                if (ForgingPotentialPlugin.EnableBossIdolDrops != null
                    && ForgingPotentialPlugin.EnableBossIdolDrops.Value
                    && bossTier >= 0
                    && (isBoss || BossTier.ContainsKey(prefab)))
                {
                    int nBattle = 0;
                    int nArmor = 0;
                    // Two independent 50% rolls. The integer Range(1, 3) gives 1 or 2. For
                    // example, at level 2 with both rolls hit and results 2 and 1, the counts are
                    // 4 weapon idols and 2 armor idols.
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        nBattle = UnityEngine.Random.Range(1, 3) * mult;
                    }
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        nArmor = UnityEngine.Random.Range(1, 3) * mult;
                    }

                    if (nBattle > 0 || nArmor > 0)
                    {
                        ScheduleIdolDrop(prefab, pos, bossTier, nBattle, nArmor);
                        ForgingPotentialPlugin.LogIfEnabled(
                            string.Format("Boss idol drop '{0}' tier={1} battle={2} protection={3} starMult={4}",
                                prefab, bossTier, nBattle, nArmor, mult));
                    }
                    // Returns even when both rolls missed, so a matched boss never falls through
                    // to the mob tables.
                    return;
                }

                if (ForgingPotentialPlugin.EnableMobIdolDrops == null
                    || !ForgingPotentialPlugin.EnableMobIdolDrops.Value)
                {
                    return;
                }

                if (TryResolveWoodenChance(prefab, out dropChance))
                {
                    // A wooden-idol creature rolls its own percent, then a coin flip picks weapon
                    // or armor, at tier 0 with the level multiplier as the count.
                    float roll = UnityEngine.Random.Range(0f, 100f);
                    if (roll < dropChance)
                    {
                        bool battle = UnityEngine.Random.value < 0.5f;
                        ScheduleIdolDrop(prefab, pos, 0, battle ? mult : 0, battle ? 0 : mult);
                    }
                    return;
                }

                if (!TryResolveMob(prefab, out mob))
                {
                    return;
                }

                // 10% roll per mob kill
                if (UnityEngine.Random.Range(0f, 100f) >= MobDropChancePercent)
                {
                    return;
                }

                // Exactly one kind drops, as given by the table, with the level as the count.
                if (mob.IsBattle)
                {
                    ScheduleIdolDrop(prefab, pos, mob.Tier, mult, 0);
                }
                else
                {
                    ScheduleIdolDrop(prefab, pos, mob.Tier, 0, mult);
                }
            }
            catch (Exception ex)
            {
                ForgingPotentialPlugin.LogIfEnabled("OnDeath idol drops: " + ex.Message);
            }
        }

        /// <summary>
        /// A level below 1 or any exception gives 1, so counts are never scaled to zero.
        /// </summary>
        private static int GetStarAmountMultiplier(Character character)
        {
            try
            {
                if (character == null)
                {
                    return 1;
                }

                int level = character.GetLevel();
                if (level < 1)
                {
                    level = 1;
                }
                return level;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Exact names only, ignoring case; unlike the drop tables, no substring matching is done
        /// here.
        /// </summary>
        private static bool IsInstantDespawnPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }

            return InstantDespawnPrefabs.Contains(prefab);
        }

        // Defer one frame so the ragdoll spawned on death can be found
        private static void ScheduleIdolDrop(string prefab, Vector3 deathPos, int tier, int nBattle, int nArmor)
        {
            // A drop with no idols of either kind does nothing, so no coroutine or marker is
            // created for it.
            if (nBattle <= 0 && nArmor <= 0)
            {
                return;
            }

            // Creatures in the instant-despawn set get their idols at the death spot right away,
            // with no ragdoll step.
            if (IsInstantDespawnPrefab(prefab))
            {
                SpawnIdols(BattlePrefabs, tier, nBattle, deathPos, Quaternion.identity);
                SpawnIdols(ArmorPrefabs, tier, nArmor, deathPos, Quaternion.identity);
                ForgingPotentialPlugin.LogIfEnabled(
                    string.Format("Instant idol drop '{0}' battle={1} protection={2}", prefab, nBattle, nArmor));
            }
            else
            {
                var p = Player.m_localPlayer;
                if (p != null)
                {
                    // The coroutine runs on the local player because a MonoBehaviour is needed to
                    // host it; the static class has none.
                    p.StartCoroutine(AttachToRagdollNextFrame(deathPos, tier, nBattle, nArmor));
                }
                else
                {
                    // Without a local player nothing can wait a frame, so the ragdoll search
                    // happens at once, and the idols are spawned at the death spot if none is
                    // found.
                    var ragFallback = FindNearestRagdoll(deathPos, 8f);
                    if (ragFallback != null)
                    {
                        AttachMarker(ragFallback, tier, nBattle, nArmor);
                    }
                    else
                    {
                        SpawnIdols(BattlePrefabs, tier, nBattle, deathPos, Quaternion.identity);
                        SpawnIdols(ArmorPrefabs, tier, nArmor, deathPos, Quaternion.identity);
                        ForgingPotentialPlugin.LogIfEnabled("Idol drop fallback spawn (no ragdoll) '" + prefab + "'");
                    }
                }
            }
        }

        private static System.Collections.IEnumerator AttachToRagdollNextFrame(Vector3 deathPos, int tier, int nBattle, int nArmor)
        {
            // Waits one frame before searching, then uses the nearest ragdoll within 8 units, or
            // spawns at the death spot if there is none.
            yield return null;
            var ragdoll = FindNearestRagdoll(deathPos, 8f);
            if (ragdoll != null)
            {
                AttachMarker(ragdoll, tier, nBattle, nArmor);
                ForgingPotentialPlugin.LogIfEnabled("Idol drop attached to ragdoll (spawns on body despawn)");
            }
            else
            {
                SpawnIdols(BattlePrefabs, tier, nBattle, deathPos, Quaternion.identity);
                SpawnIdols(ArmorPrefabs, tier, nArmor, deathPos, Quaternion.identity);
                ForgingPotentialPlugin.LogIfEnabled("Idol drop fallback spawn (ragdoll not found)");
            }
        }

        /// <summary>
        /// Reuses an existing marker on the ragdoll and overwrites its counts, so a second drop
        /// given to the same body replaces the first.
        /// </summary>
        private static void AttachMarker(Ragdoll ragdoll, int tier, int nBattle, int nArmor)
        {
            if (ragdoll == null)
            {
                return;
            }

            var marker = ragdoll.gameObject.GetComponent<FoPRagdollIdolDrop>();
            if (marker == null)
            {
                marker = ragdoll.gameObject.AddComponent<FoPRagdollIdolDrop>();
            }

            marker.Tier = tier;
            marker.BattleCount = nBattle;
            marker.ArmorCount = nArmor;
        }

        /// <summary>
        /// Returns the closest ragdoll strictly within maxDist, or null. Any ragdoll in range can
        /// be chosen, not only the one from this death. A second FindObjectsByType overload is
        /// tried if the first throws.
        /// </summary>
        private static Ragdoll FindNearestRagdoll(Vector3 pos, float maxDist)
        {
            try
            {
                Ragdoll best = null;
                float bestD = maxDist;
                Ragdoll[] all = null;
                try
                {
                    all = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None);
                }
                catch
                {
                    try
                    {
                        all = UnityEngine.Object.FindObjectsByType<Ragdoll>(
                            FindObjectsInactive.Exclude,
                            FindObjectsSortMode.None);
                    }
                    catch
                    {
                        return null;
                    }
                }

                if (all == null)
                {
                    return null;
                }

                foreach (var r in all)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    float d = Vector3.Distance(r.transform.position, pos);
                    if (d < bestD)
                    {
                        bestD = d;
                        best = r;
                    }
                }

                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Network owners and the server count as the authority; any error in either check is
        /// treated as no.
        /// </summary>
        private static bool IsDeathDropAuthority(Character character)
        {
            try
            {
                var nv = character.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner())
                {
                    return true;
                }
            }
            catch { }

            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Creates amount separate idols of the tier's prefab, each a stack of 1, scattered up to
        /// 0.5 units on x and z and raised 0.25. ObjectDB is tried first, then ZNetScene.
        /// </summary>
        private static void SpawnIdols(string[] prefabs, int tier, int amount, Vector3 pos, Quaternion rot)
        {
            if (amount <= 0)
            {
                return;
            }

            // Tiers outside 0..7 are dropped without a log line, for example -1 from an unresolved
            // boss.
            if (tier < 0 || prefabs == null || tier >= prefabs.Length)
            {
                return;
            }

            string name = prefabs[tier];
            GameObject prefab = null;
            try
            {
                if (ObjectDB.instance != null)
                {
                    prefab = ObjectDB.instance.GetItemPrefab(name);
                }
            }
            catch { }

            if (prefab == null)
            {
                try
                {
                    if (ZNetScene.instance != null)
                    {
                        prefab = ZNetScene.instance.GetPrefab(name);
                    }
                }
                catch { }
            }

            if (prefab == null)
            {
                ForgingPotentialPlugin.LogIfEnabled("SpawnIdols: prefab not found '" + name + "'");
                return;
            }

            for (int i = 0; i < amount; i++)
            {
                Vector3 scatter = new Vector3(
                    UnityEngine.Random.Range(-0.5f, 0.5f), 0.25f, UnityEngine.Random.Range(-0.5f, 0.5f));
                try
                {
                    var go = UnityEngine.Object.Instantiate(prefab, pos + scatter, rot);
                    if (go == null)
                    {
                        continue;
                    }

                    var item = go.GetComponent<ItemDrop>();
                    if (item != null && item.m_itemData != null)
                    {
                        item.m_itemData.m_stack = 1;
                    }
                }
                catch (Exception ex)
                {
                    ForgingPotentialPlugin.LogIfEnabled("SpawnIdols: " + name + " failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Entry point from outside this class that spawns both idol kinds at a given position with
        /// the given counts.
        /// </summary>
        internal static void SpawnIdolsFromRagdoll(Vector3 pos, int tier, int nBattle, int nArmor)
        {
            SpawnIdols(BattlePrefabs, tier, nBattle, pos, Quaternion.identity);
            SpawnIdols(ArmorPrefabs, tier, nArmor, pos, Quaternion.identity);
            ForgingPotentialPlugin.LogIfEnabled(
                string.Format("Ragdoll despawn idol drop tier={0} battle={1} protection={2}",
                    tier, nBattle, nArmor));
        }

        /// <summary>
        /// Tries an exact match first, then substring matches in dictionary order. FrozenKing keys
        /// are skipped in the substring pass, so only the exact "FrozenKing_p3" gets tier 7.
        /// </summary>
        private static int ResolveBossTier(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return -1;
            }

            int t;
            if (BossTier.TryGetValue(prefab, out t))
            {
                return t;
            }

            foreach (var kv in BossTier)
            {
                if (kv.Key.IndexOf("FrozenKing", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                if (prefab.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return kv.Value;
                }
            }

            return -1;
        }

        /// <summary>
        /// Exact name first, then substring: a prefab whose name contains "Greydwarf", such as an
        /// elite variant, gets Greydwarf's 2%.
        /// </summary>
        private static bool TryResolveWoodenChance(string prefab, out float chance)
        {
            chance = 0f;
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }

            if (WoodenIdolChances.TryGetValue(prefab, out chance))
            {
                return true;
            }

            foreach (var kv in WoodenIdolChances)
            {
                if (prefab.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    chance = kv.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same lookup order as the other resolvers. For example, a prefab whose name contains
        /// "Fenring" resolves to tier 3 weapon idols.
        /// </summary>
        private static bool TryResolveMob(string prefab, out MobIdol info)
        {
            info = default(MobIdol);
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }

            if (MobIdolTable.TryGetValue(prefab, out info))
            {
                return true;
            }

            foreach (var kv in MobIdolTable)
            {
                if (prefab.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    info = kv.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creatures whose idols are spawned at once at the death spot instead of being given to a
        /// ragdoll; matched by exact name, ignoring case.
        /// </summary>
        private static readonly HashSet<string> InstantDespawnPrefabs =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Bonemass", "Dragon", "SeekerQueen", "FrozenKing_p3",
            "Gjall", "Writhan", "StoneGolem", "SeekerBrute", "FallenValkyrie",
            "Morgen", "Barka", "JotunWitch",
        };
    }
}
