/*
 * Decides whether a player may coat a built piece and carries the coating out. If the local client
 * owns the piece's network object, the coating is applied at once; otherwise it goes through a
 * short ownership lease. UseHeld checks the held pitch and the target; when another peer owns the
 * piece, it stores one pending request in static fields and sends a random token over the RPC that
 * Attach registers. Request, on the owner, checks the same rules, writes the token and an expiry
 * into the piece's ZDO, and hands ownership to the requester. Tick then waits for that ownership
 * and the matching lease, calls Apply and clears the lease.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pitchit;

internal static class Coating
{
    /// <summary>
    /// ZDO keys: Key holds 1 once a protective coat is applied, and FinishKey holds the grade's
    /// finish id. DecorativeKey holds the finish of a grain-only decoration on roofed wood, and
    /// Lease holds "token|due ticks" while an ownership handoff is in flight.
    /// </summary>
    internal const string Key = "teldalio.pitchit.coated.v1";
    internal const string Lease = "teldalio.pitchit.lease.v1";
    internal const string Rpc = "Pitchit_Request_v1";
    internal const string FinishKey = "teldalio.pitchit.finish.v1";
    internal const string DecorativeKey = "teldalio.pitchit.wayfinder.decorative.v1";
    /// <summary>
    /// Private game methods are bound once through Harmony reflection into delegates, so the checks
    /// below call them without reflecting on every call; Areas reads the static list of all wards.
    /// </summary>
    static readonly Func<WearNTear, bool> NativeWet = AccessTools.MethodDelegate<Func<WearNTear, bool>>(
        AccessTools.Method(typeof(WearNTear), "IsWet"));
    static readonly Func<WearNTear, bool> Underwater = AccessTools.MethodDelegate<Func<WearNTear, bool>>(
        AccessTools.Method(typeof(WearNTear), "IsUnderWater"));
    static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(
        AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
    static readonly Func<PrivateArea, bool> Enabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(
        AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
    static readonly Func<PrivateArea, Vector3, float, bool> Inside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(
        AccessTools.Method(typeof(PrivateArea), "IsInside"));
    static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    /// <summary>
    /// Shared state of the one outstanding remote request; only one can exist at a time, whatever
    /// piece it targets. deadline is in unscaled time, so a changed game time scale does not
    /// stretch it.
    /// </summary>
    static WearNTear pending;
    static ItemDrop.ItemData pendingItem;
    static string token;
    static float deadline;
    static bool pendingInvalid;
    /// <summary>
    /// Network time in DateTime ticks, or 0 before ZNet exists; lease expiries are compared against
    /// it.
    /// </summary>
    static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
    internal static bool IsCoated(WearNTear w) {
        ZNetView v = w ? w.GetComponent<ZNetView>() : null;
        return v && v.IsValid() && v.GetZDO().GetInt(Key) == 1;
    }
    /// <summary>
    /// True only for roofed starter wood whose recorded decorative finish maps to a grain-only
    /// grade; an unknown finish gives false.
    /// </summary>
    internal static bool HasStockDecoration(WearNTear w) {
        ZNetView v = w ? w.GetComponent<ZNetView>() : null;
        return v && v.IsValid() && DecorativeEligible(w, v)
            && (Grades.ByFinish(v.GetZDO().GetInt(DecorativeKey))?.GrainOnly ?? false);
    }
    static bool DecorativeEligible(WearNTear w, ZNetView v) {
        Piece p = w.GetComponent<Piece>();
        ZDO z = v.GetZDO();
        return !w.m_noRoofWear && w.m_materialType == WearNTear.MaterialType.Wood
            && p && p.IsPlacedByPlayer()
            && StarterGrain.Handles(z.GetPrefab())
            && !StarterGrain.IsSteepWood(z.GetPrefab());
    }
    /// <summary>
    /// Protective eligibility wins; otherwise a roofed decorative piece qualifies only when the
    /// requested finish is grain-only, so a non-grain grade can never land on it.
    /// </summary>
    internal static bool EligibleFor(WearNTear w, int finish) => Eligible(w) || (w &&
        (Grades.ByFinish(finish)?.GrainOnly ?? false) && w.GetComponent<ZNetView>() is { } v && v.IsValid() && DecorativeEligible(w, v));
    internal static bool AlreadyFinished(WearNTear w) => IsCoated(w) || HasStockDecoration(w);
    /// <summary>
    /// While the plugin runs, a coated piece that ignores roofs counts as wet only under water, so
    /// rain no longer wears it; every other piece keeps the game's own wet check.
    /// </summary>
    internal static bool WetForWear(WearNTear w) =>
        Plugin.Running && w.m_noRoofWear && IsCoated(w) ? Underwater(w) : NativeWet(w);
    /// <summary>
    /// Protective target: a player-placed wood, hardwood or hard cloth piece that either ignores
    /// roofs or is a steep wood prefab known to StarterGrain.
    /// </summary>
    internal static bool Eligible(WearNTear w) {
        if (!w) return false;
        if (w.m_materialType != WearNTear.MaterialType.Wood && w.m_materialType != WearNTear.MaterialType.HardWood &&
            w.m_materialType != WearNTear.MaterialType.ClothHard)
            return false;
        Piece p = w.GetComponent<Piece>();
        ZNetView v = w.GetComponent<ZNetView>();
        return p && p.IsPlacedByPlayer() && v && v.IsValid() &&
               (w.m_noRoofWear || (w.m_materialType == WearNTear.MaterialType.Wood &&
                                   StarterGrain.IsSteepWood(v.GetZDO().GetPrefab())));
    }
    /// <summary>
    /// Walks every enabled ward that covers the piece's position. A ward the player built is
    /// skipped, and any other ward that does not permit the player refuses; with no covering ward
    /// the answer is true.
    /// </summary>
    internal static bool Access(WearNTear w, Player p) {
        foreach (PrivateArea area in (List<PrivateArea>)Areas.GetValue(null))
            if (area && Enabled(area) && Inside(area, w.transform.position, 0f)) {
                Piece b = area.GetComponent<Piece>();
                if (b && b.GetCreator() == p.GetPlayerID()) continue;
                if (!Permitted(area, p.GetPlayerID())) return false;
            }
        return true;
    }
    /// <summary>
    /// Measures from the eye to the nearest point of each enabled, solid collider and compares
    /// squared distances: with reach 5, a point 4.9 away passes and one exactly 5 away fails.
    /// </summary>
    internal static bool Reach(WearNTear w, Player p) {
        float reach = p.m_maxInteractDistance;
        Vector3 eye = p.GetEyePoint();
        foreach (Collider c in w.GetComponentsInChildren<Collider>())
            if (c.enabled && !c.isTrigger && (c.ClosestPoint(eye) - eye).sqrMagnitude < reach * reach)
                return true;
        return false;
    }
    static bool Targeted(WearNTear w, Player p) {
        GameObject h = p.GetHoverObject();
        return h && h.GetComponentInParent<WearNTear>() == w && Reach(w, p);
    }
    /// <summary>
    /// A lease counts only if it splits into two parts and expires within the next 50,000,000 ticks
    /// (five seconds). An expired, malformed, empty or farther-off expiry is treated as free.
    /// </summary>
    static bool Reserved(ZNetView v) {
        string[] parts = v.GetZDO().GetString(Lease).Split('|');
        long due;
        return parts.Length == 2 && long.TryParse(parts[1], out due) && due > Now && due - Now <= 50000000L;
    }
    internal static void Attach(WearNTear w) {
        ZNetView v = w.GetComponent<ZNetView>();
        if (!v || !v.IsValid()) return;
        // Registered per piece, so any peer can reach Request through this piece's network view.
        v.Register<ZDOID, string>(Rpc, (sender, id, t) => Request(w, sender, id, t));
    }
    /// <summary>
    /// Runs on the peer that receives the RPC and acts only if that peer owns the piece. It
    /// rechecks eligibility, existing finishes, any live lease and the 32-character token, then
    /// confirms that the claimed player is owned by the sender, alive, in reach and permitted. A
    /// grant stamps the lease, moves ownership to the sender and pushes the ZDO to it at once, so
    /// the sender's Tick sees the change.
    /// </summary>
    static void Request(WearNTear w, long sender, ZDOID id, string t) {
        ZNetView v = w ? w.GetComponent<ZNetView>() : null;
        if (!Plugin.Running || !v || !v.IsValid() || !v.IsOwner() || !EligibleFor(w, Grades.WayfinderBlue) || AlreadyFinished(w) ||
            Reserved(v) || string.IsNullOrEmpty(t) || t.Length != 32)
            return;
        GameObject g = ZNetScene.instance.FindInstance(id);
        Player p = g ? g.GetComponent<Player>() : null;
        ZNetView pv = p ? p.GetComponent<ZNetView>() : null;
        if (!p || !pv || !pv.IsValid() || pv.GetZDO().GetOwner() != sender || p.IsDead() ||
            !Reach(w, p) || !Access(w, p))
            return;
        v.GetZDO().Set(Lease, t + "|" + (Now + 50000000L));
        v.GetZDO().SetOwner(sender);
        ZDOMan.instance.ForceSendZDO(sender, v.GetZDO().m_uid);
    }
    /// <summary>
    /// Nothing is consumed here: every refusal leaves the pitch in the inventory, and only Apply
    /// removes an item.
    /// </summary>
    internal static void UseHeld(Player p, ItemDrop.ItemData item) {
        if (!HeldPitch.CanApply(p) || p.RightItem != item || Grades.Get(item) == null) return;
        Inventory inv = p.GetInventory();
        if (!inv.ContainsItem(item) || item.m_stack < 1) return;
        GameObject g = p.GetHoverObject();
        WearNTear w = g ? g.GetComponentInParent<WearNTear>() : null;
        Grade grade = Grades.Get(item);
        if (!EligibleFor(w, grade.Finish) || !Targeted(w, p)) {
            Say(p, grade.GrainOnly
                ? "Aim at a nearby player-built wooden piece that supports Wayfinder."
                : "Aim at a nearby player-built wooden piece that supports this coating.");
            return;
        }
        if (!Access(w, p)) { Say(p, "You do not have permission in this ward."); return; }
        if (AlreadyFinished(w)) { Say(p, "This piece already has a coating. Your pitch was kept."); return; }
        ZNetView v = w.GetComponent<ZNetView>();
        // A second request is refused while this client has one pending or anyone holds a live
        // lease on the piece.
        if (pending || Reserved(v)) { Say(p, "A coating request is already pending. Your pitch was kept."); return; }
        // If this client already owns the piece, no handoff is needed.
        if (v.IsOwner()) { Apply(w, p, item); return; }
        pending = w;
        pendingItem = item;
        pendingInvalid = false;
        // The N-format GUID has 32 hex digits, the length Request requires, and ties the returned
        // lease to this request.
        token = Guid.NewGuid().ToString("N");
        deadline = Time.unscaledTime + 5f;
        v.InvokeRPC(Rpc, p.GetZDOID(), token);
    }
    /// <summary>
    /// Cancels on a destroyed target, a missing player or view, a stopped plugin or the passed
    /// deadline. A changed item only marks the request invalid, so the loop still waits for its own
    /// lease to clear it, and the timeout message is suppressed. Once this client owns the piece
    /// and the lease carries its token, it applies the coat if the request is still valid and
    /// targeted, and clears the lease either way.
    /// </summary>
    internal static void Tick() {
        if (!pending) { Cancel(); return; }
        WearNTear w = pending;
        Player p = Player.m_localPlayer;
        ZNetView v = w.GetComponent<ZNetView>();
        if (!Plugin.Running || !p || !v || !v.IsValid() || Time.unscaledTime > deadline) {
            if (p && !pendingInvalid) Say(p, "Coating timed out; your pitch was kept.");
            Cancel();
            return;
        }
        if (!HeldPitch.CanApply(p) || p.RightItem != pendingItem || !p.GetInventory().ContainsItem(pendingItem))
            pendingInvalid = true;
        if (!v.IsOwner() || !Reserved(v) || !v.GetZDO().GetString(Lease).StartsWith(token + "|", StringComparison.Ordinal))
            return;
        if (!pendingInvalid && Targeted(w, p)) Apply(w, p, pendingItem);
        v.GetZDO().Set(Lease, "");
        Cancel();
    }
    /// <summary>
    /// Everything is rechecked because ownership may have moved since the request. Both the piece
    /// and the player's own view must be owned locally before an item is spent.
    /// </summary>
    internal static bool Apply(WearNTear w, Player p, ItemDrop.ItemData item) {
        Grade g = Grades.Get(item);
        if (g == null || !HeldPitch.CanApply(p) || p.RightItem != item || !EligibleFor(w, g.Finish) ||
            AlreadyFinished(w) || !Targeted(w, p) || !Access(w, p))
            return false;
        ZNetView v = w.GetComponent<ZNetView>();
        ZNetView pv = p.GetComponent<ZNetView>();
        Inventory inv = p.GetInventory();
        if (!v.IsOwner() || !pv || !pv.IsValid() || !pv.IsOwner() || !inv.ContainsItem(item) || item.m_stack < 1)
            return false;
        // Read before removal: after the last pitch is removed the stack no longer shows it was
        // the last, and the empty item must then be unequipped.
        bool last = item.m_stack == 1;
        if (!inv.RemoveItem(item, 1)) return false;
        if (last && p.RightItem == item) p.UnequipItem(item, false);
        ZDO z = v.GetZDO();
        // Protective pieces record their prior health through ProtectiveCoats, then store the
        // finish and the coated flag; decorative-only pieces only store the finish under
        // DecorativeKey.
        if (Eligible(w)) {
            ProtectiveCoats.RecordHealthBeforeApplying(w, z, g.Finish);
            z.Set(FinishKey, g.Finish);
            z.Set(Key, 1);
        } else {
            z.Set(DecorativeKey, g.Finish);
        }
        Finishes.Refresh(w);
        Say(p, (w.m_noRoofWear ? "Rainproofed with " : "Finished with ") + g.Name.ToLowerInvariant() + ".");
        return true;
    }
    static void Say(Player p, string s) => p.Message(MessageHud.MessageType.Center, s);
    /// <summary>
    /// Marks the request instead of cancelling it, so a lease already granted for it still gets
    /// cleared by Tick.
    /// </summary>
    internal static void Unequipping(ItemDrop.ItemData item) {
        if (pending && pendingItem == item) pendingInvalid = true;
    }
    /// <summary>
    /// deadline is left as it is; it is only read while a target is pending, and UseHeld sets it
    /// together with the target.
    /// </summary>
    internal static void Cancel() {
        pending = null;
        pendingItem = null;
        token = null;
        pendingInvalid = false;
    }
}
