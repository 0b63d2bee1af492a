/*
 * Tests of idol drops when creatures die, played through the host's kill and wait commands and
 * read back as the sorted prefab names of every ItemDrop in the scene. Unity's Random is seeded
 * before a kill so the drop rolls are known.
 */
using System.Linq;
using ForgingPotential;
using UnityEngine;
using Xunit;

public class IdolDropTests
{
    private static string[] Drops() => Game.Ground.Select(d => Utils.GetPrefabName(d.gameObject)).OrderBy(n => n).ToArray();

    [Fact]
    public void AMobsIdolsLandWhenItsRagdollDespawns()
    {
        using var game = new Game();
        Random.InitState(14); // first roll 4: under the 10% chance
        game.Run("kill Troll 2");
        // Nothing is on the ground while the ragdoll lasts; it lives 8 s, so 9 s of frames remove
        // it, and a level 2 troll is expected to leave two idols of one each.
        Assert.Empty(Game.Ground);
        Host.RunFor(9f);
        Assert.Equal(new[] { "Upgrader1Weapon", "Upgrader1Weapon" }, Drops());
        Assert.All(Game.Ground, d => Assert.Equal(1, d.m_itemData.m_stack));
    }

    [Fact]
    public void BossesDropTheirTierTimesLevelAndInstantDespawnsDropAtOnce()
    {
        using (var game = new Game())
        {
            Random.InitState(1); // battle 1, armour 2
            game.Run("kill Eikthyr 2 boss", "wait 9");
            Assert.Equal(new[] { "Upgrader0Armor", "Upgrader0Armor", "Upgrader0Armor", "Upgrader0Armor", "Upgrader0Weapon", "Upgrader0Weapon" }, Drops());
        }
        using (var game = new Game())
        {
            Random.InitState(1);
            // Bonemass is killed with no wait, so its idols are expected at once.
            game.Run("kill Bonemass 1 boss");
            Assert.Equal(new[] { "Upgrader2Armor", "Upgrader2Armor", "Upgrader2Weapon" }, Drops());
        }
    }

    [Fact]
    public void AWoodenIdolCreatureDropsTierZero()
    {
        using var game = new Game();
        Random.InitState(35); // roll 1.1 under 2%, then the battle kind
        game.Run("kill Greydwarf 3", "wait 9");
        Assert.Equal(new[] { "Upgrader0Weapon", "Upgrader0Weapon", "Upgrader0Weapon" }, Drops());
    }

    [Fact]
    public void NoDropWithoutAuthorityForUnknownCreaturesOrWithTheSettingOff()
    {
        using var game = new Game();
        var creature = new GameObject("Eikthyr");
        creature.AddComponent<ZNetView>().m_owner = false;
        creature.AddComponent<Character>().m_boss = true;
        Random.InitState(1);
        // A creature whose net view is not owned is expected to drop nothing; this case, the
        // unknown Boar and both drop kinds turned off are all checked by the one empty-ground
        // assert at the end.
        creature.GetComponent<Character>().OnDeath();
        Random.InitState(1);
        game.Run("kill Boar 3");
        ForgingPotentialPlugin.EnableBossIdolDrops.Value = false;
        ForgingPotentialPlugin.EnableMobIdolDrops.Value = false;
        Random.InitState(1);
        game.Run("kill Eikthyr 1 boss");
        Random.InitState(14);
        game.Run("kill Troll", "wait 9");
        Assert.Empty(Game.Ground);
    }

    [Fact]
    public void IdolsFallAtTheDeathSpotWhereNoRagdollLiesNear()
    {
        using var game = new Game();
        Random.InitState(14);
        var troll = new GameObject("Troll");
        troll.transform.position = new Vector3(10f, 0f, 0f);
        troll.AddComponent<ZNetView>();
        troll.AddComponent<Character>().OnDeath();
        // The ragdoll is moved 8 units from the death spot, and within 0.1 s, long before its 8 s
        // run out, the idol is expected near the troll's x of 10.
        UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Single().transform.position = new Vector3(18f, 0f, 0f);
        Host.RunFor(0.1f);
        var drop = Assert.Single(Game.Ground);
        Assert.InRange(drop.transform.position.x, 9.5f, 10.5f);
    }
}
