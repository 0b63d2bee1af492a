/*
 * Checks that starting the plugin inside a simulated game writes a config file with the expected
 * entries and patches game methods under the mod's Harmony id. It also checks that disposing the
 * game removes those patches, and that edits to the config file take effect only after simulated
 * time passes.
 */
using System.IO;
using System.Linq;
using ForgingPotential;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeWritesTheConfigAndPatchesTheGame()
    {
        using (var game = new Game())
        {
            Assert.Contains("[Forging Potential] Loaded v1.1.0", game.Output);
            string cfg = File.ReadAllText(Game.ConfigPath);
            // Only each line's presence is checked, not its section or order.
            foreach (string line in new[]
            {
                "[1 - General]", "Lock configuration = true", "Enable mod logs (Client-side) = false",
                "[2 - Features]", "Forging Potential = true", "Forge degradation amount (%) = 10",
                "Forge repair amount (%) = 5", "Forge chance minimum (%) = 60", "Boss idol drops = true",
                "Mob idol drops = true", "Show tooltips (Client-side) = true",
            })
                Assert.Contains(line, cfg);
            Assert.All(new[]
            {
                AccessTools.Method(typeof(InventoryGui), "DoCrafting"), AccessTools.Method(typeof(InventoryGui), "Update"),
                AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"), AccessTools.Method(typeof(ObjectDB), "Awake"),
                AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), AccessTools.Method(typeof(Character), "OnDeath"),
                AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip"),
            }, m => Assert.Contains(ForgingPotentialPlugin.ModGUID, Harmony.GetPatchInfo(m).Owners));
        }
        // This runs after the using block, so disposing the game must have removed every patch
        // owned by the mod's GUID.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(ForgingPotentialPlugin.ModGUID));
    }

    [Fact]
    public void TheWatcherReloadsANewerFileAfterThirtySeconds()
    {
        using var game = new Game();
        File.WriteAllText(Game.ConfigPath, File.ReadAllText(Game.ConfigPath).Replace("Forge chance minimum (%) = 60", "Forge chance minimum (%) = 80"));
        Host.RunFor(28f);
        Assert.Equal(60f, ForgingPotentialPlugin.ForgeSuccessFloor.Value);
        Host.RunFor(3f);
        Assert.Equal(80f, ForgingPotentialPlugin.ForgeSuccessFloor.Value);
    }
}
