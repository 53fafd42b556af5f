/*
 * Keeps the local player's attack input from the native attack while a Pitchit item, one
 * Grades.Get recognizes, is in the right hand, and turns each fresh press into one Coating.UseHeld
 * call. Route runs on each input frame and keeps suppressUntilRelease across frames. Equip and
 * CanApply act through the player's private methods via delegates built once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Pitchit {
internal static class HeldPitch {
  private static readonly Func<Player, bool> TakeInput =
    AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
  private static readonly Func<Player, ItemDrop.ItemData, bool> Toggle =
    AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, bool>>(
      AccessTools.Method(typeof(Player), "ToggleEquipped"));
  private static Player current;
  private static bool suppressUntilRelease;
  /// <summary>
  /// Swimming counts as usable only while also on the ground.
  /// </summary>
  internal static bool CanApply(Player p) =>
    p && p == Player.m_localPlayer && TakeInput(p) && !p.IsDead() && !p.IsTeleporting() && !p.InAttack() &&
    !p.InDodge() && !p.InMinorAction() && !p.IsAttached() && !p.InPlaceMode() &&
    p.GetDoodadController() == null && (!p.IsSwimming() || p.IsOnGround());
  internal static void Equip(Player p, Inventory inv, ItemDrop.ItemData item) {
    if (!p || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() ||
        (inv != null && inv != p.GetInventory()) || !p.GetInventory().ContainsItem(item) ||
        item.m_stack < 1) return;
    Toggle(p, item);
  }
  internal static bool Route(Player p, ref bool attack, ref bool attackHold,
      ref bool secondary, ref bool secondaryHold, ref float queuedPrimary, ref float queuedSecondary) {
    if (!Plugin.Running || !p || p != Player.m_localPlayer) return true;
    if (current != p) { current = p; suppressUntilRelease = false; }
    ItemDrop.ItemData item = p.RightItem;
    bool walkthrough = Grades.Get(item) != null;
    // Clearing on release comes first, so a press that began with a Pitchit item stays swallowed
    // until release even after the item changes.
    if (!attack && !attackHold) suppressUntilRelease = false;
    if (!walkthrough && !suppressUntilRelease) return true;
    // Only the press frame starts an application; the held frames after it do nothing.
    bool begin = walkthrough && attack && !suppressUntilRelease;
    if (attack || attackHold) suppressUntilRelease = true;
    // Zeroing the flags and queued timers keeps the native code from attacking now or from a
    // queued input later.
    attack = attackHold = secondary = secondaryHold = false;
    queuedPrimary = queuedSecondary = 0f;
    if (begin && CanApply(p)) Coating.UseHeld(p, item);
    return false;
  }
  internal static void Reset() { current = null; suppressUntilRelease = false; }
}
}
