/*
 * Applies and removes the look of finishes on built pieces by reading the ZDO keys that Coating
 * writes. Refresh picks a tier for a piece, drops an outdated visual and rebuilds it, either by
 * attaching grain overlays, splitting floor meshes into banded sub-materials, or swapping wood
 * materials for tinted copies. Coated copies are cached per source material and slot and are
 * reference counted, so identical pieces share one material and the last Restore destroys it.
 * Pieces maps each finished piece to what was changed, WayfinderPieces keeps the grain-only ones
 * for RefreshWayfinderBoundary, and Dispose undoes everything.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pitchit;

internal static class Finishes
{
    /// <summary>
    /// What Refresh changed on one piece: the tier and night state it was built for, which decide
    /// whether a later Refresh can keep it, plus the material bindings and overlay layers to undo.
    /// </summary>
    sealed class Visual
    {
        internal int Tier;
        internal bool NightBound;
        internal List<Binding> Bindings = new();
        internal List<WayfinderSurface.Layer> Overlays = new();
    }
    /// <summary>
    /// Iterates over a copy because Refresh and Forget change the set; destroyed pieces are only
    /// forgotten, which releases their material references.
    /// </summary>
    internal static void RefreshWayfinderBoundary()
    {
        if (WayfinderPieces.Count == 0) return;
        WearNTear[] pieces = new WearNTear[WayfinderPieces.Count];
        WayfinderPieces.CopyTo(pieces);
        foreach (WearNTear w in pieces)
            if (w) Refresh(w);
            else Forget(w);
    }
    /// <summary>
    /// An uncoated piece gives 0; a coated piece returns its finish if Grades knows it, and falls
    /// back to 1 for an unknown finish.
    /// </summary>
    internal static int Resolve(int coated, int finish) =>
        coated == 1 ? Grades.ByFinish(finish)?.Finish ?? 1 : 0;
    internal static void Refresh(WearNTear w)
    {
        if (!Plugin.Running || !w) return;
        switch (w.m_materialType) {
        case WearNTear.MaterialType.Wood:
        case WearNTear.MaterialType.HardWood:
        case WearNTear.MaterialType.ClothHard:
            ZNetView z = w.GetComponent<ZNetView>();
            if (!z || !z.IsValid()) return;
            ZDO zdo = z.GetZDO();
            int prefab = zdo.GetPrefab();
            bool starter = StarterGrain.Handles(prefab);
            bool steepStarter = StarterGrain.IsSteepWood(prefab);
            // Roofed pieces are handled only when StarterGrain covers their prefab.
            if (!w.m_noRoofWear && !starter) return;
            // Pieces that ignore roofs, and steep starter wood, take the protective coat's tier;
            // other roofed starter wood can only show a grain-only decoration; anything else gets
            // tier 0.
            int tier = (w.m_noRoofWear || steepStarter)
                ? Resolve(zdo.GetInt(Coating.Key), zdo.GetInt(Coating.FinishKey))
                : Coating.HasStockDecoration(w)
                ? zdo.GetInt(Coating.DecorativeKey)
                : 0;
            bool grain = Grades.ByFinish(tier)?.GrainOnly ?? false;
            bool night = grain && AuthoredGrain.NightVisible;
            // An unchanged tier and night state keeps the current visual; any change tears it down
            // before rebuilding.
            if (Pieces.TryGetValue(w, out Visual old)) {
                if (old.Tier == tier && old.NightBound == night) return;
                Forget(w);
            }
            if (tier == 0 || !Coating.EligibleFor(w, tier)) return;
            Visual visual = new() { Tier = tier, NightBound = night };
            if (grain)
                WayfinderPieces.Add(w);
            // A grain-only finish by day changes nothing visible. It is still stored, so the
            // switch to night differs in NightBound and triggers a rebuild.
            if (grain && !night) { Pieces.Add(w, visual); return; }
            // Bands exist only at night: band is the grain mask index for this position, or -1
            // otherwise, which also rules out floor splitting.
            int band = night ? GrainMask.Index(zdo.GetPosition()) : -1;
            bool floor = band >= 0 && zdo.GetPrefab() == FloorBoards.Prefab;
            foreach (MeshRenderer r in w.GetComponentsInChildren<MeshRenderer>(true)) {
                // Snow renderers and anything under a separate wet object are left untouched; when
                // m_wet is one of the normal state objects, it excludes nothing.
                if (!r || r == w.m_snow || r == w.m_snowWorn || r == w.m_snowBroken ||
                    w.m_wet && w.m_wet != w.m_new && w.m_wet != w.m_worn && w.m_wet != w.m_broken &&
                    r.transform.IsChildOf(w.m_wet.transform))
                    continue;
                Material[] mats = r.sharedMaterials;
                if (night && starter) {
                    int joint;
                    // Starter prefabs first try an authored overlay; the band is offset by the
                    // joint and masked to 0–3, so band 3 with joint 2 gives 5 & 3 = 1.
                    AuthoredGrain.Layout layout = StarterGrain.Find(w, prefab, r, mats, out joint);
                    if (layout != null &&
                        WayfinderSurface.TryAttach(r, layout, tier, (band + joint) & 3, true) is { } starterApplied) {
                        visual.Overlays.Add(starterApplied);
                        continue;
                    }
                    // Without an overlay, ordinary starter wood keeps its look; steep starter wood
                    // falls through only for renderers that StarterGrain reports as natively
                    // visible.
                    if (!steepStarter || !StarterGrain.NativeVisible(w, r)) continue;
                }
                // For other single-material wood renderers, an authored layout overlay is tried
                // next; on walls, half beams and long posts the glow joins the native LOD groups.
                if (!steepStarter && band >= 0 && mats.Length == 1 && IsWood(mats[0]) &&
                    AuthoredGrain.CanBind(mats[0])) {
                    MeshFilter itemFilter = r.GetComponent<MeshFilter>();
                    AuthoredGrain.Layout layout = AuthoredGrain.Find(w, zdo.GetPrefab(), itemFilter);
                    if (layout != null) {
                        bool useNativeLod = WallLayout.Handles(zdo.GetPrefab()) ||
                            zdo.GetPrefab() == AuthoredGrain.HalfBeam || zdo.GetPrefab() == AuthoredGrain.LongPost;
                        if (WayfinderSurface.TryAttach(r, layout, tier, band, useNativeLod) is { } applied) {
                            visual.Overlays.Add(applied);
                            continue;
                        }
                    }
                }
                int split = -1;
                // Intact or worn floor boards get a mesh split into five submeshes. The first four
                // take per-board bands from FloorBoards.Band and the fifth takes the piece's own
                // band; the native mesh is kept in the binding for Restore.
                if (floor && mats.Length == 1 && IsWood(mats[0]) &&
                    FloorBoards.IsGoodOrWorn(w, r.transform)) {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter && filter.sharedMesh) {
                        Mesh nativeMesh = filter.sharedMesh;
                        Mesh splitMesh = FloorBoards.Split(nativeMesh);
                        if (splitMesh) {
                            Variant[] slots = new Variant[5];
                            Material[] materials = new Material[slots.Length];
                            for (int index = 0; index < materials.Length; index++) {
                                slots[index] = GetVariant(mats[0], tier,
                                    index < 4 ? FloorBoards.Band(index, band) : band, false);
                                materials[index] = slots[index].Coated;
                            }
                            filter.sharedMesh = splitMesh;
                            r.sharedMaterials = materials;
                            visual.Bindings.Add(new Binding {
                                Renderer = r, Slots = slots, Filter = filter, NativeMesh = nativeMesh,
                                SplitMesh = splitMesh, SplitMaterials = materials,
                            });
                            continue;
                        }
                        // When splitting fails, the renderer's board index from Individual feeds
                        // Band instead; -1 leaves the piece's band.
                        split = FloorBoards.Individual(filter);
                    }
                }
                // Fallback: each wood material is swapped for a coated variant. At night on steep
                // starter wood, only grain-bindable materials are used, and a variant that fails
                // to bind is skipped. changed stays null when nothing matched, and its null
                // entries mark untouched slots.
                Variant[] changed = null;
                for (int i = 0; i < mats.Length; i++)
                    if (IsWood(mats[i]) && (!(steepStarter && night) || AuthoredGrain.CanBind(mats[i]))) {
                        Variant v = GetVariant(mats[i], tier, split < 0 ? band : FloorBoards.Band(split, band),
                            steepStarter && night);
                        if (v == null) continue;
                        changed ??= new Variant[mats.Length];
                        changed[i] = v;
                        mats[i] = v.Coated;
                    }
                if (changed != null) {
                    r.sharedMaterials = mats;
                    visual.Bindings.Add(new Binding { Renderer = r, Slots = changed });
                }
            }
            Pieces.Add(w, visual);
            return;
        }
    }
    static bool ContainsAny(string value, string[] words)
    {
        foreach (string word in words)
            if (value.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
    /// <summary>
    /// A material needs a colour property to be tinted, then its material and texture names are
    /// matched. NonWood wins, so a name containing both "wood" and "wet" is rejected.
    /// </summary>
    internal static bool IsWood(Material material)
    {
        if (!material || (!material.HasProperty(ColorProperty) && !material.HasProperty(BaseColor))) return false;
        Texture tx = material.mainTexture;
        string id = material.name + " " + (tx ? tx.name : "");
        return !ContainsAny(id, NonWood) && ContainsAny(id, Wood);
    }
    /// <summary>
    /// Finds or builds the coated copy for one source, tier and band, and adds a reference that
    /// Restore later releases.
    /// </summary>
    static Variant GetVariant(Material source, int tier, int band, bool requireGrain = false)
    {
        if (!Variants.TryGetValue(source, out Variant[] byTier)) {
            byTier = new Variant[105];
            Variants.Add(source, byTier);
        }
        // Unbanded tiers use slot tier-1. Banded ones start at 93 with four bands per tier from
        // tier 79, so tier 80 band 2 is 93 + 4 + 2 = 99, and tier 81 band 3 is 104, the last of
        // the 105 slots.
        int slot = band < 0 ? tier - 1 : Grades.MaxFinish + (tier - Grades.WayfinderBlue) * 4 + band;
        Variant variant = byTier[slot];
        if (variant == null) {
            Material coated = new(source) { name = source.name + " (Pitchit " + tier + ")" };
            Grade finish = Grades.ByFinish(tier);
            // Non-grain grades tint the colour and adjust shine; grain-only grades keep the source
            // colours.
            if (!finish.GrainOnly) {
            Color factor = finish.Glaze;
            Tint(coated, ColorProperty, factor);
            Tint(coated, BaseColor, factor);
            bool matte = finish.Pigment == Grades.Charcoal || finish.Pigment == Grades.Frost;
            float sheen = finish.Pigment == Grades.Ember ? 0.26f : finish.Pigment == Grades.WaxedObsidian ? 0.31f : finish.Pigment == Grades.BurnishedHoney ? 0.24f : 0.14f;
            // The non-short-circuit | adjusts every gloss property present; only when none exists
            // is the specular colour scaled instead.
            if (!(Sheen(coated, Glossiness, matte, sheen) | Sheen(coated, GlossMapScale, matte, sheen) |
                  Sheen(coated, Smoothness, matte, sheen)) && coated.HasProperty(SpecColor)) {
                Color specular = coated.GetColor(SpecColor);
                coated.SetColor(SpecColor, matte
                    ? new Color(specular.r * .58f, specular.g * .58f, specular.b * .58f, specular.a)
                    : new Color(specular.r * 1.13f + .01f, specular.g * 1.13f + .01f, specular.b * 1.13f + .01f, specular.a));
            }
            }
            Color e = finish.Emission;
            bool grainBound = finish.GrainOnly && coated.HasProperty(EmissionColor) &&
                GrainMask.Bind(coated, band);
            // A copy that must carry grain but could not bind the mask is destroyed before
            // caching, so a later call tries again.
            if (requireGrain && !grainBound) {
                UnityEngine.Object.Destroy(coated);
                return null;
            }
            if (grainBound) {
                AuthoredGrain.Track(coated, e);
                coated.EnableKeyword("_EMISSION");
                coated.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            } else if (!finish.GrainOnly && e.b > 0f && coated.HasProperty(EmissionColor)) {
                Color current = coated.GetColor(EmissionColor);
                coated.SetColor(EmissionColor,
                    new Color(Mathf.Max(current.r, e.r), Mathf.Max(current.g, e.g), Mathf.Max(current.b, e.b), current.a));
                coated.EnableKeyword("_EMISSION");
                coated.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            Texture frost = tier == Grades.FrostedSap ? FrostGrain.Bind(coated) : null;
            byTier[slot] = variant = new Variant {
                Source = source, Coated = coated, Slot = slot, FrostSource = frost, GrainBound = grainBound
            };
        }
        // A cached copy built without grain is refused to callers that require grain, and it gets
        // no reference.
        if (requireGrain && !variant.GrainBound) return null;
        variant.References++;
        return variant;
    }
    static void Tint(Material material, int property, Color factor)
    {
        if (!material.HasProperty(property)) return;
        Color c = material.GetColor(property);
        material.SetColor(property, new Color(c.r * factor.r, c.g * factor.g, c.b * factor.b, c.a));
    }
    /// <summary>
    /// Matte multiplies the value by 0.38. Otherwise the value moves toward 1 by sheen times the
    /// remaining gap, so 0.5 with sheen 0.14 becomes 0.5 + 0.14 × 0.5 = 0.57. Returns whether the
    /// property exists.
    /// </summary>
    static bool Sheen(Material material, int property, bool matte, float sheen)
    {
        if (!material.HasProperty(property)) return false;
        float value = material.GetFloat(property);
        material.SetFloat(property, matte ? value * .38f : value + sheen * Mathf.Clamp01(1 - value));
        return true;
    }
    internal static void Forget(WearNTear w)
    {
        if (!Pieces.TryGetValue(w, out Visual visual)) return;
        Pieces.Remove(w);
        WayfinderPieces.Remove(w);
        Restore(visual, false);
    }
    /// <summary>
    /// Overlays are destroyed first. Renderers are restored only if alive and not quitting, and
    /// only where our material is still in place, so materials set since by other code are kept.
    /// References drop in every case; at zero the copy is unbound and destroyed, its cache slot is
    /// cleared, and the source entry goes once all its slots are empty.
    /// </summary>
    static void Restore(Visual visual, bool quitting)
    {
        foreach (WayfinderSurface.Layer overlay in visual.Overlays) overlay.Destroy();
        foreach (Binding b in visual.Bindings) {
            Renderer r = b.Renderer;
            if (r && !quitting) {
                Material[] mats = r.sharedMaterials;
                bool any = false;
                // A split floor is reverted only if the split mesh and every split material are
                // still assigned. The native mesh and single source material then return, and mats
                // is emptied so the slot loop skips it.
                if (b.Filter && b.Filter.sharedMesh == b.SplitMesh && mats.Length == b.Slots.Length) {
                    bool ours = true;
                    for (int i = 0; i < mats.Length; i++)
                        ours &= mats[i] == b.SplitMaterials[i];
                    if (ours) {
                        b.Filter.sharedMesh = b.NativeMesh;
                        r.sharedMaterials = new[] { b.Slots[0].Source };
                        mats = Array.Empty<Material>();
                    }
                }
                for (int i = 0; i < mats.Length && i < b.Slots.Length; i++)
                    if (b.Slots[i] != null && mats[i] == b.Slots[i].Coated) { mats[i] = b.Slots[i].Source; any = true; }
                if (any) r.sharedMaterials = mats;
            }
            foreach (Variant v in b.Slots)
                if (v != null && --v.References == 0) {
                    AuthoredGrain.Unbind(v.Coated);
                    FrostGrain.Release(v.FrostSource);
                    UnityEngine.Object.Destroy(v.Coated);
                    Variant[] byTier = Variants[v.Source];
                    byTier[v.Slot] = null;
                    if (Array.TrueForAll(byTier, x => x == null)) Variants.Remove(v.Source);
                }
        }
    }
    /// <summary>
    /// Property IDs are looked up once; Tint and Sheen try each name and skip any that a shader
    /// lacks.
    /// </summary>
    static readonly int ColorProperty = Shader.PropertyToID("_Color");
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    static readonly int Glossiness = Shader.PropertyToID("_Glossiness");
    static readonly int GlossMapScale = Shader.PropertyToID("_GlossMapScale");
    static readonly int Smoothness = Shader.PropertyToID("_Smoothness");
    static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    static readonly int SpecColor = Shader.PropertyToID("_SpecColor");
    /// <summary>
    /// Substrings matched case-insensitively against material and texture names by IsWood.
    /// </summary>
    static readonly string[] Wood = { "wood", "plank", "board", "beam", "timber", "log", "shingle", "stake",
        "palisade", "dvergrtownpieces", "dvergrdoor", "spiralstair", "spiralstari", "hexagonaldoor", "yggdrasil", "shoot_stack", "shootstack", "scaledwall" };
    static readonly string[] NonWood = { "metal", "iron", "bronze", "copper", "steel", "stone", "marble", "nail",
        "hinge", "cloth", "rope", "snow", "ice", "wet", "moss", "leaf", "leaves", "grass", "thatch" };
    /// <summary>
    /// Coated copies per source material, indexed by the slot computed in GetVariant.
    /// </summary>
    static readonly Dictionary<Material, Variant[]> Variants = new();
    sealed class Variant
    {
        internal Material Source, Coated;
        internal Texture FrostSource;
        /// <summary>
        /// References counts the bindings that use this copy; Slot is its index in the source's
        /// cache array.
        /// </summary>
        internal int Slot, References;
        internal bool GrainBound;
    }
    sealed class Binding
    {
        internal Renderer Renderer;
        /// <summary>
        /// Slots runs parallel to the renderer's material array, and null means that material was
        /// not replaced. Filter, the meshes and SplitMaterials are set only for split floors.
        /// </summary>
        internal Variant[] Slots;
        internal MeshFilter Filter;
        internal Mesh NativeMesh, SplitMesh;
        internal Material[] SplitMaterials;
    }
    /// <summary>
    /// Every piece with an active visual, and the grain-only subset that RefreshWayfinderBoundary
    /// revisits.
    /// </summary>
    static readonly Dictionary<WearNTear, Visual> Pieces = new();
    static readonly HashSet<WearNTear> WayfinderPieces = new();
    /// <summary>
    /// Restores every visual before clearing; with quitting set, renderer materials are not written
    /// back, but shared copies are still released.
    /// </summary>
    internal static void Dispose(bool quitting)
    {
        foreach (Visual visual in Pieces.Values) Restore(visual, quitting);
        Pieces.Clear();
        WayfinderPieces.Clear();
        WayfinderSurface.Dispose();
        AuthoredGrain.Dispose();
        StarterGrain.Dispose();
        FloorBoards.Dispose(quitting);
        GrainMask.Dispose();
    }
}
