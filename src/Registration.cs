/*
 * Turns Grades.All into the game's items, recipes and network prefabs. The first RegisterItems
 * clones the game's Resin item once per grade, and once for the stone powder, under an inactive
 * holder so the copies never run as world objects. Each copy is renamed after its grade's prefab,
 * made an equipable tool for the right hand, tinted with the grade's hand colour and given its
 * embedded icon. Every ObjectDB then gets the items it lacks and, for craftable grades, a recipe
 * whose requirements are looked up in that same database. RegisterNetwork adds the same prefabs
 * to the scene's prefab list and hash table. Dispose destroys all of it unless the game is
 * quitting, so a later load registers afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pitchit;

internal static class Registration
{
    const string Template = "Resin";
    static readonly int ColorProperty = Shader.PropertyToID("_Color");
    static GameObject holder;
    static readonly List<GameObject> Prefabs = new();
    static readonly List<UnityEngine.Object> Made = new();
    static readonly Dictionary<ObjectDB, List<Recipe>> Recipes = new();

    internal static void RegisterItems(ObjectDB db)
    {
        if (!db || (Prefabs.Count == 0 && !Build(db))) return;
        foreach (GameObject prefab in Prefabs)
            if (!db.GetItemPrefab(prefab.name)) db.m_items.Add(prefab);
        db.UpdateRegisters();
        if (!Recipes.TryGetValue(db, out List<Recipe> recipes)) Recipes.Add(db, recipes = new List<Recipe>());
        // The powder's recipe comes first, then the grades in All order, base pitches first.
        var made = new[] { (Grades.StonePowderPrefab, 1, new[] { new Ingredient("Stone", 1) }) }
            .Concat(Grades.All.Where(g => g.Craftable).Select(g => (g.Prefab, g.Amount, g.Ingredients)));
        foreach ((string prefab, int amount, Ingredient[] ingredients) in made) {
            string name = "Recipe_" + prefab;
            if (db.m_recipes.Any(r => r && r.name == name)) continue;
            ItemDrop[] items = ingredients.Select(i => db.GetItemPrefab(i.Prefab)?.GetComponent<ItemDrop>()).ToArray();
            if (items.Any(i => !i)) continue;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = db.GetItemPrefab(prefab).GetComponent<ItemDrop>();
            recipe.m_amount = amount;
            recipe.m_resources = ingredients.Select((i, n) => new Piece.Requirement { m_resItem = items[n], m_amount = i.Amount }).ToArray();
            db.m_recipes.Add(recipe);
            recipes.Add(recipe);
        }
        if (ZNetScene.instance) RegisterNetwork(ZNetScene.instance);
    }

    internal static void RegisterNetwork(ZNetScene scene)
    {
        foreach (GameObject prefab in Prefabs) {
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.ContainsKey(hash)) continue;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs.Add(hash, prefab);
        }
    }

    static bool Build(ObjectDB db)
    {
        GameObject template = db.GetItemPrefab(Template);
        if (!template || !template.GetComponent<ItemDrop>()) return false;
        holder = new GameObject("Pitchit prefabs");
        holder.SetActive(false);
        foreach (Grade g in Grades.All)
            Make(template, g.Prefab, g.Name, ItemDrop.ItemData.ItemType.Tool, g.HandColor, g.Icon);
        Make(template, Grades.StonePowderPrefab, "Stone powder", ItemDrop.ItemData.ItemType.Material, new Color(0.62f, 0.62f, 0.6f), "resin_pitch.png");
        return true;
    }

    static void Make(GameObject template, string prefab, string name, ItemDrop.ItemData.ItemType type, Color hand, string icon)
    {
        GameObject item = UnityEngine.Object.Instantiate(template, holder.transform);
        item.name = prefab;
        ItemDrop drop = item.GetComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = item;
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_icons = new[] { Icon(icon) };
        // The held and dropped models show the grade's colour.
        foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true)) {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++) {
                if (!mats[i] || !mats[i].HasProperty(ColorProperty)) continue;
                mats[i] = new Material(mats[i]) { name = mats[i].name + " (" + prefab + ")" };
                mats[i].SetColor(ColorProperty, hand);
                Made.Add(mats[i]);
            }
            r.sharedMaterials = mats;
        }
        Prefabs.Add(item);
    }

    /// <summary>
    /// Decodes an embedded icon the way AuthoredGrain decodes its masks, through the image
    /// conversion module found by name; an icon that does not load leaves the item without one.
    /// </summary>
    static Sprite Icon(string file)
    {
        using Stream s = typeof(Registration).Assembly.GetManifestResourceStream("Pitchit." + file);
        MethodInfo load = AccessTools.Method(Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule"),
            "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
        if (s == null || load == null) return null;
        using var image = new MemoryStream();
        s.CopyTo(image);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = file };
        Made.Add(texture);
        if (!(bool)load.Invoke(null, new object[] { texture, image.ToArray(), false })) return null;
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        Made.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// When quitting, the game tears everything down itself; otherwise the items and recipes leave
    /// the databases and scene they were added to and are destroyed.
    /// </summary>
    internal static void Dispose(bool quitting)
    {
        if (!quitting) {
            foreach (KeyValuePair<ObjectDB, List<Recipe>> pair in Recipes) {
                if (!pair.Key) continue;
                pair.Key.m_recipes.RemoveAll(pair.Value.Contains);
                pair.Key.m_items.RemoveAll(Prefabs.Contains);
                pair.Key.UpdateRegisters();
            }
            if (ZNetScene.instance) {
                ZNetScene.instance.m_prefabs.RemoveAll(Prefabs.Contains);
                foreach (GameObject prefab in Prefabs) ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
            }
            foreach (Recipe recipe in Recipes.Values.SelectMany(r => r)) UnityEngine.Object.Destroy(recipe);
            foreach (UnityEngine.Object o in Made) UnityEngine.Object.Destroy(o);
            if (holder) UnityEngine.Object.Destroy(holder);
        }
        Recipes.Clear();
        Made.Clear();
        Prefabs.Clear();
        holder = null;
    }
}
