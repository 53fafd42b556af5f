/*
 * Checks item and recipe registration: every grade's prefab carries the grade's name, tar pitch
 * crafts from 4 resin and 2 tar into Grades.All[1]'s amount, and a second craft lacks materials.
 * CopyOtherDB adds no duplicates, pigment recipes point at the base pitch's ItemDrop in the same
 * database, and destroying the loader removes the registered prefabs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Pitchit.Tests;

public class ItemsTests
{
    [Fact]
    public void EveryGradeIsAnItemAndTheTarPitchIsCrafted()
    {
        using var world = new World();
        foreach (Grade g in Grades.All)
            Assert.Equal(g.Name, world.Db.GetItemPrefab(g.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Assert.True(world.Db.GetItemPrefab(Grades.StonePowderPrefab));
        Assert.True(ZNetScene.instance.GetPrefab("Pitchit_TarPitch"));
        // Resin pitch has no recipe of its own.
        Assert.Null(world.Db.m_recipes.FirstOrDefault(r => r.m_item.name == "Pitchit_ResinPitch"));

        world.Give("Resin", 5);
        world.Give("Tar", 2);
        Recipe tar = world.Db.m_recipes.Single(r => r.m_item.name == "Pitchit_TarPitch");
        Assert.True(InventoryGui.DoCrafting(world.Player, tar));
        Inventory inv = world.Player.GetInventory();
        Assert.Equal(Grades.All[1].Amount, inv.CountItems("Tar pitch"));
        Assert.Equal(1, inv.CountItems("Resin"));
        Assert.Equal(0, inv.CountItems("Tar"));
        Assert.False(InventoryGui.DoCrafting(world.Player, tar));
    }

    [Fact]
    public void CopyOtherDBAddsNoSecondCopyAndAReloadRegistersAfresh()
    {
        using var world = new World();
        int items = world.Db.m_items.Count, recipes = world.Db.m_recipes.Count;
        world.Db.CopyOtherDB(world.Db);
        Assert.Equal(items, world.Db.m_items.Count);
        Assert.Equal(recipes, world.Db.m_recipes.Count);

        // Pigment recipes find their base pitch in the same database.
        Recipe purple = world.Db.m_recipes.Single(r => r.m_item.name == "Pitchit_WayfinderPurple");
        Assert.Equal(new[] { "Resin", "Sap", "Wisp", "Thistle" }, purple.m_resources.Select(r => r.m_resItem.name));
        Recipe graphite = world.Db.m_recipes.Single(r => r.m_item.name == "Pitchit_TarPitch_Coal");
        Assert.Same(world.Db.GetItemPrefab("Pitchit_TarPitch").GetComponent<ItemDrop>(), graphite.m_resources[0].m_resItem);

        GameObject old = world.Db.GetItemPrefab("Pitchit_TarPitch");
        Object.Destroy(world.Loader);
        Assert.False(old);
        Assert.Null(world.Db.GetItemPrefab("Pitchit_TarPitch"));
        // Unloading drops one item per grade plus one more from the database's item count.
        Assert.Equal(items - Grades.All.Length - 1, world.Db.m_items.Count);
    }
}
