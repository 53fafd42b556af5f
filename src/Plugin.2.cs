/*
 * Loads as a BepInEx plugin, applies every Harmony patch class below on Awake and removes them on
 * destroy. The patches hand game events to Registration, Coating, Finishes and HeldPitch, and
 * several handlers check Running so they do nothing while the plugin is disabled. Update drives
 * Coating and AuthoredGrain every frame.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Pitchit {
[BepInPlugin(Id, "Pitchit", Version)]
public sealed class Plugin : BaseUnityPlugin {
  public const string Version = "0.4.0", Id = "teldalio.pitchit";
  internal static Plugin Instance;
  private Harmony harmony;
  /// <summary>
  /// Set in OnApplicationQuit, which Unity calls before OnDisable and OnDestroy, so the Dispose
  /// calls can tell shutdown from a plain disable.
  /// </summary>
  private bool quitting;
  /// <summary>
  /// True only while an instance exists and its component is enabled and active.
  /// </summary>
  internal static bool Running => Instance != null && Instance.isActiveAndEnabled;
  private void Awake() { Instance = this; harmony = new Harmony(Id); harmony.PatchAll();
    base.Logger.LogInfo("Pitchit " + Version + " loaded."); }
  private void Update() { Coating.Tick(); AuthoredGrain.Tick(); }
  private void OnApplicationQuit() { quitting = true; }
  private void OnDisable() { Coating.Cancel(); HeldPitch.Reset(); Finishes.Dispose(quitting); }
  private void OnDestroy() { Coating.Cancel(); harmony?.UnpatchSelf(); Registration.Dispose(quitting);
    Instance = null; }
  internal static void Warn(string s) { Instance?.Logger.LogWarning(s); }

  /// <summary>
  /// Items are registered both when ObjectDB wakes and when it copies another database.
  /// </summary>
  [HarmonyPatch(typeof(ObjectDB), "Awake")]
  private class DB {
    private static void Postfix(ObjectDB __instance) => Registration.RegisterItems(__instance);
  }
  [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
  private class DBCopy {
    private static void Postfix(ObjectDB __instance) => Registration.RegisterItems(__instance);
  }
  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  private class Scene {
    private static void Postfix(ZNetScene __instance) => Registration.RegisterNetwork(__instance);
  }
  [HarmonyPatch(typeof(WearNTear), "Awake")]
  private class WearAwake {
    private static void Postfix(WearNTear __instance) { Coating.Attach(__instance); Finishes.Refresh(__instance); }
  }

  [HarmonyPatch(typeof(Humanoid), "UseItem")]
  private class Use {
    private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item,
        bool fromInventoryGui) {
      // Returning false skips the native UseItem for Pitchit items; a caller that is not a Player
      // becomes null, which Equip rejects.
      if (!Running || Grades.Get(item) == null) return true;
      HeldPitch.Equip(__instance as Player, inventory, item);
      return false;
    }
  }
  [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
  private class Unequip {
    private static void Prefix(Humanoid __instance, ItemDrop.ItemData item) {
      // Runs before the item leaves the hand and never blocks the native unequip.
      if (Running && __instance == Player.m_localPlayer && Grades.Get(item) != null)
        Coating.Unequipping(item);
    }
  }
  // Only the local player holding a Pitchit item loses native attack input;
  // other weapons and all monster input still work.
  [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
  private class PrimaryInput {
    /// <summary>
    /// Harmony's triple-underscore parameters bind the player's private input fields by reference,
    /// so Route's changes reach the native code.
    /// </summary>
    private static bool Prefix(Player __instance, ref bool ___m_attack,
        ref bool ___m_attackHold, ref bool ___m_secondaryAttack, ref bool ___m_secondaryAttackHold,
        ref float ___m_queuedAttackTimer, ref float ___m_queuedSecondAttackTimer) =>
      HeldPitch.Route(__instance, ref ___m_attack, ref ___m_attackHold, ref ___m_secondaryAttack,
        ref ___m_secondaryAttackHold, ref ___m_queuedAttackTimer, ref ___m_queuedSecondAttackTimer);
  }
  [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
  private class WearDestroy {
    private static void Postfix(WearNTear __instance) => Finishes.Forget(__instance);
  }
  [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
  private class Weather {
    private static void Postfix(WearNTear __instance) => Finishes.Refresh(__instance);
    /// <summary>
    /// Replaces the single IsWet call in UpdateWear with Coating.WetForWear; with the opcode set to
    /// Call, the WearNTear already on the stack becomes the static method's argument.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction>
        Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> source) {
      var list = new System.Collections.Generic.List<CodeInstruction>(source);
      var wet = AccessTools.Method(typeof(WearNTear), "IsWet");
      var calls = System.Linq.Enumerable.ToArray(System.Linq.Enumerable
        .Where(list, c => c.Calls(wet)));
      // Any other match count throws instead of rewriting, so a changed method body is never
      // patched blindly.
      if (calls.Length != 1) throw new System.InvalidOperationException(
        "Pitchit native weather layout changed; refusing unsafe patch.");
      calls[0].opcode = System.Reflection.Emit.OpCodes.Call;
      calls[0].operand = AccessTools.Method(typeof(Coating), "WetForWear");
      return list;
    }
  }
}
}
