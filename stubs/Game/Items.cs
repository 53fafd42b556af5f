/*
 * Stand-in for the game's items (its types sit in the global namespace): ObjectDB, ItemDrop with
 * its item and shared data, Recipe, Inventory and the crafting panel's crafting step. Not the
 * game: plain in-memory replacements written from what Pitchit, its example and tests call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Takes the other database's items and recipes, as the game does when a world's
    /// database replaces the menu's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var item) ? item : null;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();
        /// <summary>
        /// Only tools count as equipable in this stub, while the game's IsEquipable also accepts
        /// weapons, shields, armour and other wearable item types.
        /// </summary>
        public bool IsEquipable() => m_shared.m_itemType == ItemType.Tool;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }

        public enum ItemType { Material = 1, Tool = 19 }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;

    public Inventory(string name) { m_name = name; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Adds the prefab's item, topping up stacks first.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        // The game's inventory is a grid that refuses items once it has no room; this stub has no
        // size limit, so it returns true whenever the prefab has an ItemDrop.
        while (amount > 0)
        {
            ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name &&
                i.m_stack < i.m_shared.m_maxStackSize);
            if (stack == null)
            {
                stack = drop.m_itemData.Clone();
                stack.m_stack = 0;
                stack.m_equipped = false;
                stack.m_dropPrefab = prefab;
                m_inventory.Add(stack);
            }
            int add = Math.Min(amount, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += add;
            amount -= add;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
            if (amount <= 0) return;
        }
    }
}

/// <summary>The crafting panel's crafting step, without its screen.</summary>
public static class InventoryGui
{
    /// <summary>Checks the recipe's requirements against the player's inventory, consumes them and
    /// adds the recipe's amount of its item.</summary>
    public static bool DoCrafting(Player player, Recipe recipe)
    {
        Inventory inventory = player.GetInventory();
        if (!recipe || !recipe.m_item ||
            recipe.m_resources.Any(r => !r.m_resItem || inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
            return false;
        foreach (Piece.Requirement r in recipe.m_resources) inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        return true;
    }
}
