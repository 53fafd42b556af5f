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

// A player with resin, tar, sap and a wisp crafts a tar pitch and a Wayfinder pitch.
var playerObject = new GameObject("Player");
playerObject.transform.position = new Vector3(0, 40, 0);
playerObject.AddComponent<ZNetView>();
var player = playerObject.AddComponent<Player>();
player.SetPlayerID(7, "Builder");
player.SetLocalPlayer();
foreach (var (n, amount) in new[] { ("Resin", 8), ("Tar", 2), ("Sap", 2), ("Wisp", 1) }) player.GetInventory().AddItem(db.GetItemPrefab(n), amount);
foreach (var r in db.m_recipes.Where(r => r.name is "Recipe_Pitchit_TarPitch" or "Recipe_Pitchit_WayfinderBlue")) InventoryGui.DoCrafting(player, r);
Console.WriteLine($"Crafted: {player.GetInventory().CountItems("Tar pitch")} tar pitch, {player.GetInventory().CountItems("Wayfinder pitch: Neon Blue")} Wayfinder pitch");

// Three walls the player built, of wood with a grooved grain.
var grain = new Texture2D(128, 128) { name = "wood_plank" };
grain.SetPixels32(Enumerable.Range(0, 128 * 128).Select(i => { byte g = (byte)(i % 8 == 3 ? 115 : 128); return new Color32(g, g, g, 255); }).ToArray());
WearNTear Wall(float x)
{
    var go = new GameObject("woodwall");
    go.SetActive(false);
    go.transform.position = new Vector3(x, 40, 2);
    go.AddComponent<ZNetView>();
    var piece = go.AddComponent<Piece>();
    var wear = go.AddComponent<WearNTear>();
    wear.m_new = new GameObject("new");
    wear.m_new.transform.SetParent(go.transform, false);
    wear.m_new.AddComponent<MeshRenderer>().sharedMaterial = new Material(wood) { name = "woodwall", mainTexture = grain };
    go.AddComponent<BoxCollider>();
    go.SetActive(true);
    piece.SetCreator(player.GetPlayerID());
    return wear;
}
var (tarWall, blueWall, bareWall) = (Wall(0), Wall(1.5f), Wall(-3));
string Shown(WearNTear w) => w.m_new.GetComponent<MeshRenderer>().sharedMaterial.name;

// Equip each pitch by using it, aim at a wall and press attack.
void Coat(WearNTear wall, string pitch)
{
    player.UseItem(null, player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == pitch), true);
    player.m_hovering = wall.gameObject;
    player.SetControls(true, true, false, false);
    Engine.Step();
    player.SetControls(false, false, false, false);
    Engine.Step();
    Console.WriteLine($"Coat: equipped {player.RightItem?.m_shared.m_name}; \"{MessageHud.instance.LastCenterMessage}\" The wall shows {Shown(wall)}.");
}
Coat(tarWall, "Pitchit_TarPitch");
Coat(blueWall, "Pitchit_WayfinderBlue");

// Rain, then night.
env.SetForceEnvironment("Rain");
Engine.Run(5f);
Console.WriteLine($"Rain: the coated wall keeps {tarWall.GetHealth():0.0} health, the bare one has {bareWall.GetHealth():0.0}.");
env.m_debugTimeOfDay = true;
env.m_debugTime = 0.9f;
Engine.Run(0.5f);
var lit = blueWall.m_new.GetComponent<MeshRenderer>().sharedMaterial;
Console.WriteLine($"Night: the Wayfinder wall shows {lit.name}, its grain lit by {lit.GetTexture("_EmissionMap")?.name}.");

Engine.Quit();
int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("teldalio.pitchit"));
Console.WriteLine($"Quit: {left} patches left.");
