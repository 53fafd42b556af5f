// The host's part for the tests: the game's objects, databases and a local player, with Pitchit
// loaded the way the loader loads it. Dispose unloads the plug-in first, then destroys the rest.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pitchit.Tests;

sealed class World : IDisposable
{
    internal static readonly Shader Wood = Shader.Find("Custom/Piece") ?? new Shader("Custom/Piece",
        "_MainTex", "_Color", "_Glossiness", "_EmissionMap", "_EmissionColor", "_RippleDistance", "_ValueNoiseVertex");
    internal static readonly string[] Materials = { "Resin", "Tar", "Sap", "Stone", "Wisp", "Iron", "Thistle", "Cloudberry", "Coal" };
    readonly List<GameObject> roots = new();
    internal readonly GameObject Loader;
    internal readonly ObjectDB Db;
    internal readonly Player Player;
    internal readonly EnvMan Env;
    internal readonly MessageHud Hud;
    internal readonly ZNet Net;

    internal World()
    {
        var main = Root(new GameObject("_GameMain"));
        Net = main.AddComponent<ZNet>();
        Hud = main.AddComponent<MessageHud>();
        Env = main.AddComponent<EnvMan>();
        var camera = Root(new GameObject("Camera"));
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Plugin>();
        var dbObject = Root(new GameObject("ObjectDB"));
        dbObject.SetActive(false);
        Db = dbObject.AddComponent<ObjectDB>();
        foreach (string name in Materials) Db.m_items.Add(Item(name));
        dbObject.SetActive(true);
        Root(new GameObject("_ZNetScene")).AddComponent<ZNetScene>();
        var playerObject = Root(new GameObject("Player"));
        playerObject.transform.position = new Vector3(0, 40, 0);
        playerObject.AddComponent<ZNetView>();
        Player = playerObject.AddComponent<Player>();
        Player.SetPlayerID(7, "Builder");
        Player.SetLocalPlayer();
    }

    internal GameObject Root(GameObject go) { roots.Add(go); return go; }

    /// <summary>A game item prefab with a model, inactive as prefabs are.</summary>
    GameObject Item(string name)
    {
        var go = Root(new GameObject(name));
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Wood) { name = name.ToLowerInvariant() };
        go.SetActive(false);
        return go;
    }

    /// <summary>Puts items of a prefab into the player's inventory and returns the stack.</summary>
    internal ItemDrop.ItemData Give(string prefab, int amount)
    {
        Player.GetInventory().AddItem(Db.GetItemPrefab(prefab), amount);
        return Player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
    }

    /// <summary>Gives a pitch and equips it by using it, as the inventory does.</summary>
    internal ItemDrop.ItemData Hold(string prefab, int amount = 1)
    {
        ItemDrop.ItemData item = Give(prefab, amount);
        Player.UseItem(null, item, true);
        return item;
    }

    /// <summary>A player-built wooden piece with a wood material and a collider, the player aiming at it.</summary>
    internal WearNTear Piece(string prefab = "woodwall", Vector3? at = null, Material material = null, bool noRoofWear = true)
    {
        var go = Root(new GameObject(prefab));
        go.SetActive(false);
        go.transform.position = at ?? new Vector3(0, 40, 2);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        var wear = go.AddComponent<WearNTear>();
        wear.m_materialType = WearNTear.MaterialType.Wood;
        wear.m_noRoofWear = noRoofWear;
        var model = new GameObject("new");
        model.transform.SetParent(go.transform, false);
        wear.m_new = model;
        model.AddComponent<MeshFilter>();
        model.AddComponent<MeshRenderer>().sharedMaterial = material ?? new Material(Wood) { name = prefab };
        go.AddComponent<BoxCollider>();
        go.SetActive(true);
        piece.SetCreator(Player.GetPlayerID());
        Player.m_hovering = go;
        return wear;
    }

    /// <summary>A fresh attack press, held for a frame, then released.</summary>
    internal void Press()
    {
        Player.SetControls(true, true, false, false);
        Engine.Step();
        Player.SetControls(false, true, false, false);
        Engine.Step();
        Player.SetControls(false, false, false, false);
        Engine.Step();
    }

    internal static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    public void Dispose()
    {
        if (Loader) UnityEngine.Object.Destroy(Loader);
        foreach (GameObject go in roots) if (go) UnityEngine.Object.Destroy(go);
        Player.m_localPlayer = null;
    }
}
