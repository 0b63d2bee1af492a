/*
 * Tests of refining and repairing at the upgrade station, played through the example host's
 * console commands. Each test builds a fresh Game, gives items, picks a station and crafts, then
 * checks quality, the stored fp_forge_risk and fp_forge_total values, messages, tooltips and idol
 * odds. The expected numbers follow one pattern across the tests: the shown chance is 100 minus
 * the stored risk, a refine adds 10 risk, a repair takes 5 off, and risk stops where the chance
 * meets the floor, 60% here. Tests whose result hangs on a roll seed Unity's Random first.
 */
using System.Linq;
using ForgingPotential;
using UnityEngine;
using Xunit;

public class ForgeTests
{
    private const string Sword = "$item_sword_iron";

    /// <summary>
    /// Reads an idol prefab's shared data in the ObjectDB, where the odds the plugin gives that
    /// idol can be seen; a name with no prefab throws on the null.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Idol(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;

    // A sword with the given stored risk, one idol, standing at the forge.
    private static ItemDrop.ItemData AtTheForge(Game game, string risk = null, int idols = 1)
    {
        // With idols at 0, an empty command line is played in place of the give.
        game.Run("give SwordIron", idols > 0 ? $"give Upgrader0Weapon {idols}" : "", "station upgradestation");
        // Writing the risk straight into the custom data sets the starting odds: a risk of 30
        // means a 70% chance.
        if (risk != null) Game.Item(Sword).m_customData["fp_forge_risk"] = risk;
        return Game.Item(Sword);
    }

    [Fact]
    public void IdolOddsAreSetWhenTheObjectDBLoadsOrCopies()
    {
        using var game = new Game();
        Assert.All(ObjectDB.instance.m_items.Where(go => go.name.StartsWith("Upgrader")), go =>
        {
            Assert.Equal(1f, go.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance);
            Assert.Equal(0f, go.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance);
        });
        // After an idol's odds are changed by hand, copying the database is expected to put them
        // back to full.
        Idol("Upgrader7Armor").m_upgradeChance = 0.5f;
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        Assert.Equal(1f, Idol("Upgrader7Armor").m_upgradeChance);
    }

    [Fact]
    public void ASuccessfulRefineRaisesQualityRiskAndTotal()
    {
        using var game = new Game();
        var sword = AtTheForge(game);
        // From no stored risk, one refine is expected to raise quality from 1 to 2, set risk 0 to
        // 10, count one refine and use up the only idol.
        Assert.Contains("[Center] Upgraded to Tier 2!", game.Run("craft SwordIron Upgrader0Weapon"));
        Assert.Equal(2, sword.m_quality);
        Assert.Equal("10", sword.m_customData["fp_forge_risk"]);
        Assert.Equal("1", sword.m_customData["fp_forge_total"]);
        Assert.Null(Game.Item("$item_upgrader0weapon"));
    }

    [Fact]
    public void AFailedRollBelowFullOddsBreaksTheItem()
    {
        using var game = new Game();
        AtTheForge(game, risk: "30");
        game.Run("give SwordIron 1 2"); // another sword, one tier higher
        Random.InitState(2); // first roll 0.77: above the 70% success
        Assert.DoesNotContain("Upgraded to Tier", game.Run("craft SwordIron Upgrader0Weapon"));
        // The idol is expected to carry the sword's odds into the game's craft: at risk 30 the
        // upgrade chance is 0.7 and the break chance 1, so DoCrafting's roll of 0.77 fails and its
        // break roll removes the sword.
        Assert.Equal(0.7f, Idol("Upgrader0Weapon").m_upgradeChance);
        Assert.Equal(1f, Idol("Upgrader0Weapon").m_breakChance);
        // Only the second sword, given at quality 2 with no custom data, is left.
        var other = Assert.Single(Game.Inventory.GetAllItems(), i => i.m_shared.m_name == Sword);
        Assert.Equal(2, other.m_quality);
        Assert.Empty(other.m_customData);
    }

    [Fact]
    public void RepairModeTakesOneIdolAndLowersTheRisk()
    {
        using var game = new Game();
        var sword = AtTheForge(game, risk: "10", idols: 2);
        // With risk 10, one repair is expected to take 5 off for a 95% chance and use one of the
        // two idols, leaving quality at 1.
        Assert.Contains("[Center] Repair active", game.Run("alt"));
        Assert.Contains("[Center] Repaired to 95%", game.Run("craft SwordIron Upgrader0Weapon"));
        Assert.Equal("5", sword.m_customData["fp_forge_risk"]);
        Assert.Equal(1, sword.m_quality);
        Assert.Equal(1, Game.Item("$item_upgrader0weapon").m_stack);
    }

    [Fact]
    public void TheCraftButtonShowsTheMode()
    {
        using var game = new Game();
        game.Run("station upgradestation");
        // Repair mode is expected to relabel the button, and any other station shows the plain
        // Craft.
        Assert.StartsWith("Attempt Refinement\n", game.Run("button"));
        game.Run("alt");
        Assert.StartsWith("Repair\n<color=white>(Press [ALT] to toggle)</color>", game.Run("button"));
        game.Run("station piece_workbench");
        Assert.Equal("Craft\n", game.Run("button"));
    }

    [Fact]
    public void TheTooltipShowsTheChanceOnce()
    {
        using var game = new Game();
        AtTheForge(game, risk: "25");
        string tooltip = game.Run("tooltip SwordIron");
        // Exactly one chance line is expected, 100 minus the stored 25.
        Assert.Single(tooltip.Split('\n'), l => l == "Forge refinement chance: <color=orange>75%</color>");
        // Text that already holds the line is left as it is.
        var postfix = typeof(ForgingPotentialPlugin).Assembly.GetType("ForgingPotential.ForgePatches").GetMethod("ItemData_GetTooltip_Postfix");
        var args = new object[] { Game.Item(Sword), tooltip };
        // For a ref parameter, MethodInfo.Invoke writes the new value back into the array, which
        // is where args[1] is read from.
        postfix.Invoke(null, args);
        Assert.Equal(tooltip, args[1]);
    }

    [Fact]
    public void NoTooltipLineForMaxQualityOneOrWithTheSettingOff()
    {
        using var game = new Game();
        game.Run("give Wood", "give SwordIron");
        Assert.DoesNotContain("Forge refinement chance", game.Run("tooltip Wood"));
        ForgingPotentialPlugin.ShowForgeTooltip.Value = false;
        // Only the sword is checked once the setting is off, since the wood gets no line even with
        // it on.
        Assert.DoesNotContain("Forge refinement chance", game.Run("tooltip SwordIron"));
    }

    [Fact]
    public void RiskIsCappedAtTheFloorAndTheStoredRiskIsClampedToIt()
    {
        using var game = new Game();
        var sword = AtTheForge(game, risk: "35");
        Random.InitState(1); // first roll 0.25: within the 65% success
        game.Run("craft SwordIron Upgrader0Weapon");
        // Risk 35 plus 10 would be 45, but it is expected to stop at 40, where the chance meets
        // the 60% floor; a stored 90 reads back as the same 60%.
        Assert.Equal("40", sword.m_customData["fp_forge_risk"]);
        sword.m_customData["fp_forge_risk"] = "90";
        Assert.Contains("<color=orange>60%</color>", game.Run("tooltip SwordIron"));
    }

    [Fact]
    public void ALegacyRefineCountBecomesRisk()
    {
        using var game = new Game();
        var sword = AtTheForge(game);
        sword.m_customData["fp_forge_n"] = "3";
        // Three legacy refines count as risk 30, a 70% chance, and reading the tooltip is expected
        // to store that risk under the new key.
        Assert.Contains("<color=orange>70%</color>", game.Run("tooltip SwordIron"));
        Assert.Equal("30", sword.m_customData["fp_forge_risk"]);
    }

    [Fact]
    public void RepairWithoutAnIdolOrAtFullOddsTakesNothing()
    {
        using var game = new Game();
        var sword = AtTheForge(game, risk: "10", idols: 0);
        game.Run("alt");
        Assert.Contains("[Center] Requires a matching idol to repair", game.Run("craft SwordIron Upgrader0Weapon"));
        Assert.Equal("10", sword.m_customData["fp_forge_risk"]);
        sword.m_customData["fp_forge_risk"] = "0";
        game.Run("give Upgrader0Weapon");
        // At risk 0 the odds are already full, so the idol just given is expected to stay in the
        // inventory.
        Assert.Contains("[Center] Odds already at maximum (100%)", game.Run("craft SwordIron Upgrader0Weapon"));
        Assert.Equal(1, Game.Item("$item_upgrader0weapon").m_stack);
    }

    [Fact]
    public void NoToggleWhileCraftingAndLeavingTheStationGoesBackToRefine()
    {
        using var game = new Game();
        game.Run("station upgradestation");
        // An empty recipe is enough to start the craft timer; with InventoryGui's 2 s duration,
        // ALT is refused at 0.5 s and allowed after 2.5 s, when DoCrafting returns at once because
        // no upgrade item is set.
        InventoryGui.instance.m_craftRecipe = new Recipe();
        InventoryGui.instance.OnCraftPressed();
        Host.RunFor(0.5f);
        Assert.DoesNotContain("Repair active", game.Run("alt"));
        Host.RunFor(2f);
        Assert.Contains("Repair active", game.Run("alt"));
        // Leaving the station and coming back is expected to reset repair mode to refine.
        game.Run("station", "station upgradestation");
        Assert.StartsWith("Attempt Refinement", game.Run("button"));
    }

    [Fact]
    public void OtherStationsAndTheFeatureOffLeaveTheGamesCraftAlone()
    {
        using var game = new Game();
        var sword = AtTheForge(game, risk: "30");
        // At the workbench the game's own craft runs with the full odds the idol got at load, so
        // quality rises to 2 despite risk 30.
        game.Run("station piece_workbench");
        Assert.DoesNotContain("Upgraded to Tier", game.Run("craft SwordIron Upgrader0Weapon"));
        Assert.Equal(2, sword.m_quality);
        // With the feature off, even repair mode at the upgrade station leaves the game's craft to
        // run: quality rises to 3, and risk and total stay untouched.
        ForgingPotentialPlugin.EnableProgressiveForge.Value = false;
        game.Run("give Upgrader0Weapon", "station upgradestation", "alt");
        Assert.DoesNotContain("Upgraded to Tier", game.Run("craft SwordIron Upgrader0Weapon"));
        Assert.Equal(3, sword.m_quality);
        Assert.Equal("30", sword.m_customData["fp_forge_risk"]);
        Assert.False(sword.m_customData.ContainsKey("fp_forge_total"));
    }
}
