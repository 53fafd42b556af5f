/*
 * Holds the coating tool's input state. Route runs each frame inside the attack-input hook,
 * CanApply gates each use, and Equip toggles the tool through the game's private equip method.
 * current and suppressUntilRelease persist across frames, and both clear on Reset or when the
 * local player changes.
 */
namespace Pitchit;

using System;
using HarmonyLib;
using UnityEngine;

// Routes the primary attack input of a held pitching tool to Coating.UseHeld and suppresses
// further attack input until the button is released.
internal static class HeldPitch {
  private static readonly Func<Player, bool> TakeInput =
    AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
  private static readonly Func<Player, ItemDrop.ItemData, bool> Toggle =
    AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(Player), "ToggleEquipped"));
  private static Player current;
  private static bool suppressUntilRelease;
  /// <summary>
  /// Swimming is allowed only while also on the ground.
  /// </summary>
  internal static bool CanApply(Player p) {
    return p && p == Player.m_localPlayer && TakeInput(p) && !p.IsDead() && !p.IsTeleporting()
      && !p.InAttack() && !p.InDodge() && !p.InMinorAction() && !p.IsAttached() && !((Character)p).InPlaceMode()
      && p.GetDoodadController() == null && (!((Character)p).IsSwimming() || ((Character)p).IsOnGround());
  }
  internal static void Equip(Player p, Inventory inv, ItemDrop.ItemData item) {
    // inv may be null; otherwise it must be the player's own inventory.
    if (!p || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() ||
        (inv != null && inv != p.GetInventory()) || !p.GetInventory().ContainsItem(item) || item.m_stack < 1)
      return;
    Toggle(p, item);
  }
  internal static bool Route(Player p, ref bool attack, ref bool attackHold, ref bool secondary, ref bool secondaryHold,
    ref float queuedPrimary, ref float queuedSecondary) {
    // Returning true lets the game's own attack input run; returning false skips it.
    if (!Plugin.Running || !p || p != Player.m_localPlayer) return true;
    if (current != p) { current = p; suppressUntilRelease = false; }
    var right = p.RightItem;
    bool pitchingTool = Grades.Get(right) != null;
    if (!attack && !attackHold) suppressUntilRelease = false;
    if (!pitchingTool && !suppressUntilRelease) return true;
    // Only a fresh press activates. Held frames, and presses that began before switching tools,
    // stay blocked until both flags clear.
    bool activate = pitchingTool && attack && !suppressUntilRelease;
    if (attack || attackHold) suppressUntilRelease = true;
    // Clearing the flags and queued timers stops the game from buffering an attack to fire later.
    attack = attackHold = secondary = secondaryHold = false;
    queuedPrimary = queuedSecondary = 0f;
    if (activate && CanApply(p)) Coating.UseHeld(p, right);
    return false;
  }
  internal static void Reset() { current = null; suppressUntilRelease = false; }
}
