// The host's part, played by the stand-ins: the loader finds the [BepInPlugin] class in Pitchit.dll
// and adds it to a GameObject, the game starts its databases and world, and one short session runs.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

var world = new GameObject("_GameMain");
world.AddComponent<ZNet>();
world.AddComponent<MessageHud>();
var env = world.AddComponent<EnvMan>();

// The loader: Pitchit.dll from beside this program, its plug-in class on a new GameObject.
Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Pitchit.dll"));
Type type = plugin.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent(type);

// The game's databases, filled before they wake as the scene's serialised data would be.
var wood = new Shader("Custom/Piece", "_MainTex", "_Color", "_Glossiness", "_EmissionMap", "_EmissionColor");
GameObject Item(string prefab, string name)
{
    var go = new GameObject(prefab);
    var drop = go.AddComponent<ItemDrop>();
    drop.m_itemData.m_shared.m_name = name;
    drop.m_itemData.m_shared.m_maxStackSize = 50;
    go.AddComponent<MeshRenderer>().sharedMaterial = new Material(wood) { name = prefab.ToLowerInvariant() };
    go.SetActive(false);
    return go;
}
var dbObject = new GameObject("ObjectDB");
dbObject.SetActive(false);
var db = dbObject.AddComponent<ObjectDB>();
foreach (var n in new[] { "Resin", "Tar", "Sap", "Stone", "Wisp", "Iron" }) db.m_items.Add(Item(n, n));
dbObject.SetActive(true);
var sceneObject = new GameObject("_ZNetScene");
sceneObject.AddComponent<ZNetScene>();
Console.WriteLine($"Items: {db.m_items.Count(i => i.name.StartsWith("Pitchit_"))} Pitchit items, {db.m_recipes.Count} recipes; scene knows the tar pitch: {(bool)ZNetScene.instance.GetPrefab("Pitchit_TarPitch")}");

// A player with resin and tar crafts a tar pitch.
var playerObject = new GameObject("Player");
playerObject.AddComponent<ZNetView>();
var player = playerObject.AddComponent<Player>();
player.SetPlayerID(7, "Builder");
player.SetLocalPlayer();
player.GetInventory().AddItem(db.GetItemPrefab("Resin"), 8);
player.GetInventory().AddItem(db.GetItemPrefab("Tar"), 4);
var recipe = db.m_recipes.First(r => r.name == "Recipe_Pitchit_TarPitch");
Console.WriteLine($"Crafted: {InventoryGui.DoCrafting(player, recipe)}, {player.GetInventory().CountItems("Tar pitch")} tar pitch");

Engine.Run(1f);
Engine.Quit();
int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("teldalio.pitchit"));
Console.WriteLine($"Quit: {left} patches left.");
