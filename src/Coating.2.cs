/*
 * Makes a player-built wooden piece permanently rainproof by spending one held grade item and
 * setting a coated flag in its ZDO, after which WetForWear treats it as wet only when underwater.
 * If the local peer owns the piece, Apply runs at once; otherwise UseHeld stores one pending
 * request and sends a random 32-character token by RPC. The owner validates the sender, writes a
 * lease of token and expiry at most five seconds ahead, and hands ZDO ownership to the requester.
 * The requester's Tick waits until it owns the piece and sees its own token, then applies if still
 * valid and clears the lease either way.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;

namespace Pitchit
{
    // Explicit, persistent rainproofing of player-built wooden pieces.
    internal static class Coating
    {
        /// <summary>
        /// Key holds 1 once coated; Lease holds "token|expiry ticks" while a handoff is pending.
        /// </summary>
        internal const string Key = "teldalio.pitchit.coated.v1", Lease = "teldalio.pitchit.lease.v1", Rpc = "Pitchit_Request_v1";
        internal const string FinishKey = "teldalio.pitchit.finish.v1";
        /// <summary>
        /// Lease lifetime; the client-side deadline in UseHeld uses the same five seconds.
        /// </summary>
        static readonly TimeSpan PendingLease = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Non-public methods are bound to delegates by reflection when the type initialises.
        /// </summary>
        static readonly Func<WearNTear, bool> NativeWet = AccessTools.MethodDelegate<Func<WearNTear, bool>>(AccessTools.Method(typeof(WearNTear), "IsWet", Type.EmptyTypes));
        static readonly Func<WearNTear, bool> Underwater = AccessTools.MethodDelegate<Func<WearNTear, bool>>(AccessTools.Method(typeof(WearNTear), "IsUnderWater", Type.EmptyTypes));
        static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
        static readonly Func<PrivateArea, bool> Enabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
        static readonly Func<PrivateArea, Vector3, float, bool> Inside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
        static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        /// <summary>
        /// Network time in ticks, or 0 with no network instance.
        /// </summary>
        static long Now { get { return ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks; } }
        internal static bool IsCoated(WearNTear w) { ZNetView v = w ? w.GetComponent<ZNetView>() : null; return v != null && v.IsValid() && v.GetZDO().GetInt(Key, 0) == 1; }
        internal static bool WetForWear(WearNTear w)
        {
            // Uncoated pieces, or any piece while the plugin is not running, use the native wet
            // check.
            if (!Plugin.Running || !IsCoated(w)) return NativeWet(w);
            return Underwater(w);
        }
        internal static bool Eligible(WearNTear w)
        {
            // Only pieces flagged to take wear without a roof can be coated.
            if (!w || !w.m_noRoofWear) return false;
            if (w.m_materialType != WearNTear.MaterialType.Wood && w.m_materialType != WearNTear.MaterialType.HardWood && w.m_materialType != WearNTear.MaterialType.ClothHanging) return false;
            Piece p = w.GetComponent<Piece>(); ZNetView v = w.GetComponent<ZNetView>();
            return p != null && p.IsPlacedByPlayer() && v != null && v.IsValid();
        }
        /// <summary>
        /// Pieces outside every enabled ward pass, and a ward's own creator skips its permission
        /// check.
        /// </summary>
        internal static bool Access(WearNTear w, Player p)
        {
            // Every enabled ward covering the piece must permit the player unless the player built it.
            foreach (PrivateArea a in (List<PrivateArea>)Areas.GetValue(null))
                if (a && Enabled(a) && Inside(a, w.transform.position, 0f)) { Piece b = a.GetComponent<Piece>(); if (b == null || b.GetCreator() != p.GetPlayerID()) if (!Permitted(a, p.GetPlayerID())) return false; }
            return true;
        }
        internal static bool Reach(WearNTear w, Player p)
        {
            // Distance is measured to the nearest point of each enabled solid collider, not to the
            // pivot, compared as squared values.
            float limit = p.m_maxInteractDistance; Vector3 eye = p.GetEyePoint();
            foreach (Collider c in w.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && (c.ClosestPoint(eye) - eye).sqrMagnitude < limit * limit) return true;
            return false;
        }
        static bool Targeted(WearNTear w, Player p)
        {
            GameObject h = p.GetHoverObject();
            return h && h.GetComponentInParent<WearNTear>() == w && Reach(w, p);
        }
        static bool Reserved(ZNetView v)
        {
            // An empty lease splits into one element and so counts as unreserved.
            string[] x = v.GetZDO().GetString(Lease, "").Split('|');
            long expires;
            // Expiry must be in the future and no more than five seconds ahead, so a far-future
            // value does not reserve the piece.
            return x.Length == 2 && long.TryParse(x[1], out expires) && expires > Now && expires - Now <= PendingLease.Ticks;
        }
        internal static void Attach(WearNTear w)
        {
            ZNetView v = w.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return;
            v.Register<ZDOID, string>(Rpc, delegate(long sender, ZDOID id, string t) { Request(w, sender, id, t); });
        }
        static void Request(WearNTear w, long sender, ZDOID id, string t)
        {
            ZNetView v = w ? w.GetComponent<ZNetView>() : null;
            // Only the owner answers, and 32 matches the length of a Guid in "N" format.
            if (!Plugin.Running || v == null || !v.IsValid() || !v.IsOwner() || !Eligible(w) || IsCoated(w) || Reserved(v) || string.IsNullOrEmpty(t) || t.Length != 32) return;
            GameObject o = ZNetScene.instance.FindInstance(id); Player p = o ? o.GetComponent<Player>() : null;
            ZNetView pv = p ? p.GetComponent<ZNetView>() : null;
            // The sender must own the named player's ZDO, so a peer cannot request on behalf of
            // another character.
            if (p == null || pv == null || !pv.IsValid() || pv.GetZDO().GetOwner() != sender || p.IsDead() || !Reach(w, p) || !Access(w, p)) return;
            // Ownership moves to the requester along with the lease, and the requester completes
            // the coating.
            v.GetZDO().Set(Lease, t + "|" + (Now + PendingLease.Ticks).ToString()); v.GetZDO().SetOwner(sender);
            // Pushes the updated ZDO straight to the requester so its Tick sees ownership and
            // lease quickly.
            ZDOMan.instance.ForceSendZDO(sender, v.GetZDO().m_uid);
        }
        internal static void UseHeld(Player p, ItemDrop.ItemData item)
        {
            // Targeted pitch spends exactly one item. Require both the grade and the equipped item.
            if (!HeldPitch.CanApply(p) || p.RightItem != item || Grades.Get(item) == null) return;
            if (!p.GetInventory().ContainsItem(item) || item.m_stack < 1) return;
            GameObject o = p.GetHoverObject(); WearNTear w = o ? o.GetComponentInParent<WearNTear>() : null;
            if (!Eligible(w) || !Targeted(w, p)) { Say(p, "Aim at a nearby player-built wooden piece that takes rain damage."); return; }
            if (!Access(w, p)) { Say(p, "You do not have permission in this ward."); return; }
            if (IsCoated(w)) { Say(p, "This piece is already rainproof. Your pitch was kept."); return; }
            ZNetView v = w.GetComponent<ZNetView>();
            if (pending || Reserved(v)) { Say(p, "A coating request is already pending. Your pitch was kept."); return; }
            // Nothing is spent until Apply succeeds, either here or later in Tick.
            if (v.IsOwner()) Apply(w, p, item);
            else { pending = w; pendingItem = item; pendingInvalid = false; token = Guid.NewGuid().ToString("N"); deadline = Time.unscaledTime + 5f; v.InvokeRPC(Rpc, p.GetZDOID(), token); }
        }
        /// <summary>
        /// Static, so only one coating request can be pending across all pieces.
        /// </summary>
        static WearNTear pending; static ItemDrop.ItemData pendingItem; static string token; static float deadline; static bool pendingInvalid;
        internal static void Tick()
        {
            if (!pending) { Cancel(); return; }
            WearNTear w = pending; Player p = Player.m_localPlayer; ZNetView v = w.GetComponent<ZNetView>();
            // The timeout message is suppressed once the request is already invalid.
            if (!Plugin.Running || p == null || v == null || !v.IsValid() || Time.unscaledTime > deadline) { if (p != null && !pendingInvalid) Say(p, "Coating timed out; your pitch was kept."); Cancel(); return; }
            // Invalidation is sticky; the request still waits for the lease so it can be cleared.
            if (!HeldPitch.CanApply(p) || p.RightItem != pendingItem || !p.GetInventory().ContainsItem(pendingItem)) pendingInvalid = true;
            // Waits until ownership has arrived and the lease carries this request's token.
            if (!v.IsOwner() || !Reserved(v) || !v.GetZDO().GetString(Lease, "").StartsWith(token + "|", StringComparison.Ordinal)) return;
            if (!pendingInvalid && Targeted(w, p)) Apply(w, p, pendingItem);
            v.GetZDO().Set(Lease, ""); Cancel();
        }
        internal static bool Apply(WearNTear w, Player p, ItemDrop.ItemData item)
        {
            Grade grade = Grades.Get(item);
            // Everything is checked again because Apply is reached both directly and after the
            // ownership handoff.
            if (grade == null || !HeldPitch.CanApply(p) || p.RightItem != item || !Eligible(w) || IsCoated(w) || !Targeted(w, p) || !Access(w, p)) return false;
            ZNetView v = w.GetComponent<ZNetView>(), pv = p.GetComponent<ZNetView>(); Inventory inv = p.GetInventory();
            if (!v.IsOwner() || pv == null || !pv.IsValid() || !pv.IsOwner() || !inv.ContainsItem(item) || item.m_stack < 1) return false;
            // When the last item is used up, it is unequipped after removal.
            bool last = item.m_stack == 1; if (!inv.RemoveItem(item, 1)) return false; if (last && p.RightItem == (ItemDrop.ItemData)item) p.UnequipItem(item, false);
            // Health is recorded before the flags are written, with the finish stored beside the
            // coated flag.
            ZDO zdo = v.GetZDO(); ProtectiveCoats.RecordHealthBeforeApplying(w, zdo, grade.Finish); zdo.Set(FinishKey, grade.Finish); zdo.Set(Key, 1);
            Finishes.Refresh(w); Say(p, "Rainproofed with " + grade.Name.ToLowerInvariant() + ".");
            return true;
        }
        static void Say(Player p, string s) { p.Message(MessageHud.MessageType.Center, s); }
        internal static void Unequipping(ItemDrop.ItemData item) { if (pending && pendingItem == item) pendingInvalid = true; }
        internal static void Cancel() { pending = null; pendingItem = null; token = null; pendingInvalid = false; }
    }
}
