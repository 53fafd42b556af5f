/*
 * Hooks the game through Harmony and drives the add-on's per-frame work. Awake publishes Instance
 * and applies every patch class below. The patches consult Running, so while the component is
 * disabled they fall through to the game. OnApplicationQuit runs before OnDisable and OnDestroy,
 * so quitting tells the disposers whether the application is closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Pitchit;

[BepInPlugin(Id, "Pitchit", Version)]
public sealed class Plugin : BaseUnityPlugin {
  public const string Version = "0.4.11";
  public const string Id = "teldalio.pitchit";
  internal static Plugin Instance;
  private Harmony harmony;
  private bool quitting;
  internal static bool Running => Instance != null && Instance.isActiveAndEnabled;

  private void Awake() {
    Instance = this;
    harmony = new Harmony(Id);
    harmony.PatchAll();
    Logger.LogInfo("Pitchit " + Version + " loaded.");
  }
  private void Update() {
    Coating.Tick();
    AuthoredGrain.Tick();
  }
  private void OnApplicationQuit() { quitting = true; }
  /// <summary>
  /// Disabling cancels coating and clears input state; destroying also removes the patches.
  /// </summary>
  private void OnDisable() { Coating.Cancel(); HeldPitch.Reset(); Finishes.Dispose(quitting); }
  private void OnDestroy() { Coating.Cancel(); harmony?.UnpatchAll(Id); Registration.Dispose(quitting); Instance = null; }
  internal static void Warn(string s) { Instance?.Logger.LogWarning(s); }

  /// <summary>
  /// Items are registered both after ObjectDB starts and after it copies another database.
  /// </summary>
  [HarmonyPatch(typeof(ObjectDB), "Awake")]
  private static class DB { private static void Postfix(ObjectDB __instance) { Registration.RegisterItems(__instance); } }
  [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
  private static class DBCopy { private static void Postfix(ObjectDB __instance) { Registration.RegisterItems(__instance); } }
  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  private static class Scene { private static void Postfix(ZNetScene __instance) { Registration.RegisterNetwork(__instance); } }
  [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
  private static class Use {
    /// <summary>
    /// For tool items, skips the game's UseItem and equips through HeldPitch instead; non-player
    /// callers arrive as null and are ignored there.
    /// </summary>
    private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) {
      if (!Running || Grades.Get(item) == null) return true;
      HeldPitch.Equip(__instance as Player, inventory, item);
      return false;
    }
  }
  [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
  private static class Unequip {
    private static void Prefix(Humanoid __instance, ItemDrop.ItemData item) {
      if (Running && __instance == Player.m_localPlayer && Grades.Get(item) != null) Coating.Unequipping(item);
    }
  }
  /// <summary>
  /// Triple-underscore parameters give ref access to the private fields, and Route's return value
  /// decides whether the original method runs.
  /// </summary>
  [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
  private static class PrimaryInput { private static bool Prefix(Player __instance, ref bool ___m_attack, ref bool ___m_attackHold, ref bool ___m_secondaryAttack, ref bool ___m_secondaryAttackHold, ref float ___m_queuedAttackTimer, ref float ___m_queuedSecondAttackTimer) { return HeldPitch.Route(__instance, ref ___m_attack, ref ___m_attackHold, ref ___m_secondaryAttack, ref ___m_secondaryAttackHold, ref ___m_queuedAttackTimer, ref ___m_queuedSecondAttackTimer); } }
  [HarmonyPatch(typeof(WearNTear), "Awake")]
  private static class WearAwake { private static void Postfix(WearNTear __instance) { Coating.Attach(__instance); Finishes.Refresh(__instance); } }
  [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
  private static class WearDestroy { private static void Postfix(WearNTear __instance) { Finishes.Forget(__instance); } }
  [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
  private static class Weather {
    /// <summary>
    /// Refreshes the finish after every wear update.
    /// </summary>
    private static void Postfix(WearNTear __instance) { Finishes.Refresh(__instance); }
    /// <summary>
    /// Replaces the single IsWet call in UpdateWear with the static Coating.WetForWear, which takes
    /// the WearNTear already on the stack as its argument. Any count other than one throws, so
    /// Harmony aborts instead of patching an unknown layout.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) {
      var code = source.ToList();
      var wet = AccessTools.Method(typeof(WearNTear), "IsWet");
      var matches = code.Where(c => c.Calls(wet)).ToArray();
      if (matches.Length != 1) throw new InvalidOperationException("Pitchit native weather layout changed; refusing unsafe patch.");
      matches[0].opcode = OpCodes.Call; matches[0].operand = AccessTools.Method(typeof(Coating), nameof(Coating.WetForWear));
      return code;
    }
  }
}
