/*
 * Adds coloured glow overlays to built-piece renderers. TryAttach builds a filtered, per-submesh
 * overlay mesh from an authored layout and tier, and gives it one of four pattern materials. It
 * also swaps the source's deforming "Custom/Piece" materials for copies with their deformation
 * faded out, and can join the glow to the source's LOD groups. SetIntensity drives one shared
 * strength value: it fades deformation on the copies and sets alpha on every palette material.
 * Tick re-checks each layer ten times a second, choosing forward or G-buffer materials and hiding
 * the glow when out of range or unbound. Dispose undoes the swaps and frees everything built here.
 */
namespace Pitchit;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

// Glow particles on authored surfaces only. Any change to the source
// renderer's bound materials hides the glow until they are restored.
internal static class WayfinderSurface
{
    private static readonly int Map = Shader.PropertyToID("_MainTex");
    private static readonly int ColorKey = Shader.PropertyToID("_Color");
    /// <summary>
    /// Every live layer; Tick iterates it, and Layer.Destroy removes entries from it.
    /// </summary>
    private static readonly HashSet<Layer> Active = [];
    /// <summary>
    /// Overlay meshes cached per layout and tier, including null entries for rejected builds.
    /// </summary>
    private static readonly Dictionary<Tuple<AuthoredGrain.Layout, int>, Mesh> Geometry = [];
    /// <summary>
    /// Masks and both palettes are indexed by pattern band 0 to 3; the standard and G-buffer
    /// materials for a band share one mask texture.
    /// </summary>
    private static readonly Texture2D?[] Masks = new Texture2D?[4];
    private static readonly Material?[] Materials = new Material?[4];
    private static readonly Material?[] DeferredMaterials = new Material?[4];
    private static readonly int Ripple = Shader.PropertyToID("_RippleDistance");
    private static readonly int VertexNoise = Shader.PropertyToID("_ValueNoiseVertex");
    /// <summary>
    /// Maps each swapped source material to its deformation-faded copy, so all renderers that share
    /// a source share one copy.
    /// </summary>
    private static readonly Dictionary<Material, Material> Substrates = [];
    /// <summary>
    /// Squared range from the camera to the source bounds centre, so 1024 means 32 units.
    /// </summary>
    private const float MaxDistanceSquared = 1024f;
    private static Shader? shader;
    private static Shader? deferredShader;
    /// <summary>
    /// Set on the first load attempt, whether or not it succeeds, so a failed load is not retried
    /// until Dispose clears it.
    /// </summary>
    private static bool loadAttempted;
    private static bool deferredAttempted;
    private static float nextVisibility;
    /// <summary>
    /// Current glow strength. Materials created later read it so they match the ones that already
    /// exist.
    /// </summary>
    private static float intensity;

    internal static int ObjectCount => Active.Count;
    internal static int MeshCount => Geometry.Count;
    /// <summary>
    /// Counts only the standard palette entries that are still alive, using UnityEngine.Object's
    /// implicit bool.
    /// </summary>
    internal static int PaletteCount => Materials.Count(m => m);

    /// <summary>
    /// One attached overlay: its source renderer, the glow renderer under it, and what was swapped
    /// on the source. SlotsApplied is null when the single-material path was used, and non-null
    /// when per-slot copies were made.
    /// </summary>
    internal sealed class Layer
    {
        internal MeshRenderer? Source;
        internal MeshRenderer? Glow;
        internal Material? Original;
        internal Material? Applied;
        internal Material[]? SlotsOriginal;
        internal Material[]? SlotsApplied;
        internal Material[]? Standard;
        internal Material[]? Deferred;
        /// <summary>
        /// Records which material set is on the glow now, so UpdateLayer reassigns materials only
        /// when the camera mode changes.
        /// </summary>
        internal bool UsingDeferred;
        internal MotionVectorGenerationMode DeferredMotion;
        internal readonly List<LODGroup> NativeLods = [];

        /// <summary>
        /// True while the source still carries every copy this layer put on it. Slots whose
        /// original and applied entries are the same object were never swapped, so they are
        /// ignored. A change in slot count counts as unbound.
        /// </summary>
        internal bool HasBoundSubstrate()
        {
            if (SlotsApplied == null)
                return ReferenceEquals(Source!.sharedMaterial, Applied);
            var current = Source!.sharedMaterials;
            if (current.Length != SlotsApplied.Length)
                return false;
            for (var slot = 0; slot < current.Length; slot++)
            {
                if (!ReferenceEquals(SlotsOriginal![slot], SlotsApplied[slot]) &&
                    !ReferenceEquals(current[slot], SlotsApplied[slot]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Puts originals back only where the source still holds this layer's copy. Materials
        /// assigned by anything else since the attach are left as they are.
        /// </summary>
        private void RestoreSubstrate()
        {
            if (!Source)
                return;

            if (SlotsApplied == null)
            {
                if (!ReferenceEquals(Applied, Original) &&
                    ReferenceEquals(Source.sharedMaterial, Applied))
                    Source.sharedMaterial = Original!;
                return;
            }

            // sharedMaterials returns an array copy, so edits below take effect only when the
            // array is assigned back.
            var current = Source.sharedMaterials;
            if (current.Length != SlotsApplied.Length)
                return;

            var restored = false;
            for (var slot = 0; slot < current.Length; slot++)
            {
                // Example: originals [A, B] and applied [A', B] restore only slot 0, and only if
                // it still holds A'.
                if (!ReferenceEquals(SlotsOriginal![slot], SlotsApplied[slot]) &&
                    ReferenceEquals(current[slot], SlotsApplied[slot]))
                {
                    current[slot] = SlotsOriginal[slot]!;
                    restored = true;
                }
            }

            if (restored)
                Source.sharedMaterials = current;
        }

        internal void Destroy()
        {
            // Removed first, so Tick no longer touches this layer even though the GameObject is
            // destroyed later.
            Active.Remove(this);
            RestoreSubstrate();
            if (Glow)
            {
                Glow!.enabled = false;
                // Detaches the glow from every group it joined, so no LOD group keeps a reference
                // to the destroyed renderer.
                foreach (var group in NativeLods)
                    if (group)
                        SetLodMembership(group, Source!, Glow, attach: false);
                UnityEngine.Object.Destroy(Glow!.gameObject);
            }
        }
    }

    // GetLODs returns a copy, so rebuild the renderer arrays and submit them
    // with SetLODs. The glow joins only the LOD levels that hold its source.
    private static bool SetLodMembership(LODGroup group,
        MeshRenderer source, MeshRenderer glow, bool attach)
    {
        // Example, attach: LODs [[src], [src], [other]] become [[src, glow], [src, glow],
        // [other]], and the method returns true. Levels that already contain the glow are skipped,
        // so repeating the call changes nothing.
        var lods = group.GetLODs();
        var changed = false;
        for (var i = 0; i < lods.Length; i++)
        {
            var renderers = lods[i].renderers;
            if (attach)
            {
                if (!Array.Exists(renderers, r => ReferenceEquals(r, source)) ||
                    Array.Exists(renderers, r => ReferenceEquals(r, glow)))
                    continue;
                lods[i].renderers = [.. renderers, glow];
            }
            else
            {
                if (!Array.Exists(renderers, r => ReferenceEquals(r, glow)))
                    continue;
                lods[i].renderers = renderers.Where(r => !ReferenceEquals(r, glow)).ToArray();
            }

            changed = true;
        }

        // SetLODs is called only when something changed, which avoids needless group updates.
        if (changed)
            group.SetLODs(lods);
        return changed;
    }

    private static bool Ready()
    {
        // Only Direct3D 11 and Vulkan are supported; any other graphics API
        // is a controlled no-op.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11 &&
            SystemInfo.graphicsDeviceType != GraphicsDeviceType.Vulkan)
            return false;
        // Returns the cached result after the first try, using Shader's implicit bool; a null
        // shader gives false.
        if (loadAttempted)
            return shader;
        loadAttempted = true;
        AssetBundle? bundle = null;
        try
        {
            using var stream = typeof(WayfinderSurface).Assembly.GetManifestResourceStream(
                "Pitchit.Wayfinder.wayfinder-grain");
            if (stream == null) return false;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The embedded bundle is read fully into memory because LoadFromMemory needs a byte
            // array.
            bundle = AssetBundle.LoadFromMemory(ms.ToArray());
            if (bundle)
            {
                var loaded = bundle.LoadAsset<Shader>("assets/wayfindergrain.shader");
                // The shader is kept only when it loads, is supported on this GPU, and has the
                // expected name; otherwise shader stays null and Ready keeps returning false.
                if (loaded && loaded.isSupported && loaded.name == "Pitchit/WayfinderGrain")
                    shader = loaded;
            }
        }
        catch (Exception ex)
        {
            Plugin.Warn("Wayfinder custom grain unavailable: " + ex.Message);
        }
        finally
        {
            // Unload(false) frees the bundle but keeps the loaded shader alive for later material
            // creation.
            if (bundle) bundle.Unload(false);
        }
        return shader;
    }

    private static bool DeferredReady()
    {
        // The G-buffer variant is only available on Direct3D 11.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
            return false;
        // Loads the same way as Ready, from a separate bundle with a separate attempted flag.
        if (deferredAttempted)
            return deferredShader;
        deferredAttempted = true;
        AssetBundle? bundle = null;
        try
        {
            using var stream = typeof(WayfinderSurface).Assembly.GetManifestResourceStream(
                "Pitchit.Wayfinder.wayfinder-gbuffer");
            if (stream == null) return false;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            bundle = AssetBundle.LoadFromMemory(ms.ToArray());
            if (bundle)
            {
                var loaded = bundle.LoadAsset<Shader>("assets/wayfindergbuffer.shader");
                if (loaded && loaded.isSupported && loaded.name == "Pitchit/WayfinderGBuffer")
                    deferredShader = loaded;
            }
        }
        catch (Exception ex)
        {
            Plugin.Warn("Wayfinder HDR emission pass unavailable: " + ex.Message);
        }
        finally
        {
            if (bundle) bundle.Unload(false);
        }
        return deferredShader;
    }

    // Fades the copy's vertex deformation out as the glow strength rises.
    private static void FadeDeformation(Material source, Material copy, float strength)
    {
        // Example: strength 0 gives fade 1, full deformation; strength 0.03 gives fade 0.5;
        // strength 0.06 and above gives fade 0. Deformation is therefore gone before SetAlpha
        // starts raising the glow at 0.06.
        var fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.06f, strength));
        if (source.HasProperty(Ripple))
            copy.SetFloat(Ripple, source.GetFloat(Ripple) * fade);
        if (source.HasProperty(VertexNoise))
            copy.SetFloat(VertexNoise, source.GetFloat(VertexNoise) * fade);
    }

    internal static bool MatchesSubstrate(Material current, Material source)
    {
        // True when current is the source itself, or when current is this code's cached copy of
        // source and still shares its shader, main texture, scale and offset.
        return ReferenceEquals(current, source) ||
               (source && Substrates.TryGetValue(source, out var expected) &&
                ReferenceEquals(current, expected) && ReferenceEquals(current.shader, source.shader) &&
                ReferenceEquals(current.mainTexture, source.mainTexture) &&
                current.mainTextureScale == source.mainTextureScale &&
                current.mainTextureOffset == source.mainTextureOffset);
    }

    private static Material SubstrateFor(Material source)
    {
        // Only "Custom/Piece" materials with ripple or vertex noise are
        // copied. Leave ordinary materials unchanged.
        if (!source || source.shader!.name != "Custom/Piece" ||
            (!source.HasProperty(Ripple) && !source.HasProperty(VertexNoise)))
            return source;
        // Reusing the cached copy keeps one copy per source, so HasBoundSubstrate and
        // RestoreSubstrate can compare by reference.
        if (Substrates.TryGetValue(source, out var copy))
            return copy;
        copy = new Material(source)
        {
            name = source.name + " (Pitchit night geometry)"
        };
        // The copy is faded to the current strength immediately; SetIntensity keeps it updated
        // after that.
        FadeDeformation(source, copy, intensity);
        Substrates.Add(source, copy);
        return copy;
    }

    private static Material? MaterialFor(int pattern, bool deferred = false)
    {
        // Palettes are created lazily per band. Deferred requests come only after DeferredReady
        // has succeeded in TryAttach, so deferredShader is set by then.
        var palette = deferred ? DeferredMaterials : Materials;
        if (palette[pattern])
            return palette[pattern];
        if (!Ready()) return null;
        // A missing authored mask for the band yields null, and TryAttach then rejects the whole
        // attach.
        var authored = AuthoredGrain.GetOriginalMask(pattern);
        if (!authored) return null;

        // A white texture whose alpha is the authored mask's red channel,
        // with mipmaps.
        var mask = Masks[pattern];
        if (!mask)
        {
            var source = authored.GetPixels32();
            for (var i = 0; i < source.Length; i++)
                source[i] = new Color32(255, 255, 255, source[i].r);
            mask = new Texture2D(authored.width, authored.height, TextureFormat.RGBA32, true, true)
            {
                name = "Pitchit authored night opacity " + pattern,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            mask.SetPixels32(source);
            // Mipmaps are generated once, then the CPU copy is released, so the mask cannot be
            // read back or rebuilt from this texture.
            mask.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            Masks[pattern] = mask;
        }

        var material = new Material(deferred ? deferredShader : shader)
        {
            name = "Pitchit independent glow pattern " + pattern
        };
        material.SetTexture(Map, mask);
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        // Standard and G-buffer materials are given different values for this shader property.
        material.SetFloat("_PitchitSlopeBias", deferred ? 0.005f : 0.002f);
        SetAlpha(material, intensity);
        return palette[pattern] = material;
    }

    private static void SetAlpha(Material material, float strength)
    {
        // Example: strength 0.06 or below gives alpha 0, 0.53 gives 0.5, and 1 gives 1, with
        // smooth easing between those points.
        material.SetColor(ColorKey, new Color(1f, 1f, 1f,
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.06f, 1f, strength))));
    }

    /// <summary>
    /// Pushes the new strength to every live copy and palette material. Entries whose objects have
    /// been destroyed are skipped rather than removed.
    /// </summary>
    internal static void SetIntensity(float strength)
    {
        intensity = strength;
        foreach (var pair in Substrates)
            if (pair.Key && pair.Value)
                FadeDeformation(pair.Key, pair.Value, strength);
        foreach (var material in Materials)
            if (material) SetAlpha(material, strength);
        foreach (var material in DeferredMaterials)
            if (material) SetAlpha(material, strength);
    }

    internal static void Tick()
    {
        // Runs at most every 0.1 seconds of unscaled time, so the checks continue when the time
        // scale changes or the game is paused.
        if (Active.Count == 0 || Time.unscaledTime < nextVisibility) return;
        nextVisibility = Time.unscaledTime + 0.1f;
        // With no game camera, camera stays null and UpdateLayer hides every glow.
        var camera = GameCamera.instance
            ? GameCamera.instance.GetComponent<Camera>() : null;
        foreach (var layer in Active)
            UpdateLayer(layer, camera);
    }

    private static void UpdateLayer(Layer layer, Camera camera)
    {
        if (!layer.Glow) return;
        // The G-buffer materials are used only with an HDR camera in
        // deferred shading.
        var usingDeferred = layer.Deferred != null && camera &&
            camera!.allowHDR && camera.actualRenderingPath == RenderingPath.DeferredShading;
        // Motion vector mode is switched together with the materials: deferred uses the mode
        // chosen at attach time, and forward forces no motion.
        if (usingDeferred != layer.UsingDeferred)
        {
            layer.Glow!.sharedMaterials = usingDeferred ? layer.Deferred! : layer.Standard!;
            layer.Glow.motionVectorGenerationMode =
                usingDeferred ? layer.DeferredMotion : MotionVectorGenerationMode.ForceNoMotion;
            layer.UsingDeferred = usingDeferred;
        }

        // The glow shows above the fade threshold while its source is
        // visible, still bound to its substrate and within range.
        layer.Glow!.enabled = intensity > 0.06f && camera && layer.Source &&
            layer.Source!.enabled && !layer.Source.forceRenderingOff &&
            layer.Source.gameObject.activeInHierarchy &&
            layer.HasBoundSubstrate() &&
            (layer.Source.bounds.center - camera.transform.position).sqrMagnitude <= MaxDistanceSquared;
    }

    internal static Layer? TryAttach(MeshRenderer source, AuthoredGrain.Layout layout, int tier,
        int startingBand, bool useNativeLod)
    {
        if (!source || layout == null || !Ready()) return null;
        // Meshes are cached per layout and tier pair, so pieces that share a layout also share one
        // mesh.
        var key = Tuple.Create(layout, tier);
        if (!Geometry.TryGetValue(key, out var mesh))
        {
            try { mesh = MakeMesh(layout, tier); }
            catch (Exception ex)
            {
                Plugin.Warn("Wayfinder overlay mesh rejected: " + ex.Message);
            }
            // A null result is cached as well, so a rejected layout and tier pair is not rebuilt
            // or warned about again.
            Geometry.Add(key, mesh!);
        }
        if (!mesh) return null;

        // One material per non-negative pattern entry, in the same order as MakeMesh builds
        // submeshes. The band is (k + startingBand) & 3; for example, k 2 with startingBand 3
        // gives band 1.
        var materials = layout.Pattern.Where(k => k >= 0)
            .Select(k => MaterialFor(k + startingBand & 3)!).ToArray();
        // A count mismatch or a missing palette material aborts the attach before anything is
        // created or swapped.
        if (materials.Length != mesh.subMeshCount || materials.Any(m => !m))
            return null;

        // The glow takes the source's layer, so camera culling masks treat it the same as its
        // source.
        var go = new GameObject("Pitchit surface-only night grain")
        {
            layer = source.gameObject.layer
        };
        go.transform.SetParent(source.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var glow = go.AddComponent<MeshRenderer>();
        // Starts hidden; the UpdateLayer call at the end of the attach decides whether it shows.
        glow.enabled = false;
        glow.sharedMaterials = materials;
        // G-buffer materials are built except for horizontal floors with no surface slots, and
        // only when the deferred shader loaded. A single missing one drops the whole deferred set.
        var deferred = (!layout.HorizontalFloor || layout.SurfaceSlots != 0) && DeferredReady()
            ? layout.Pattern.Where(k => k >= 0).Select(k => MaterialFor(k + startingBand & 3, true)!).ToArray()
            : null;
        if (deferred != null && deferred.Any(m => !m)) deferred = null;
        glow.shadowCastingMode = ShadowCastingMode.Off;
        glow.receiveShadows = false;
        glow.lightProbeUsage = LightProbeUsage.Off;
        glow.reflectionProbeUsage = ReflectionProbeUsage.Off;
        glow.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        // Rendering layer and sorting settings are copied from the source so the glow renders
        // alongside it.
        glow.renderingLayerMask = source.renderingLayerMask;
        glow.sortingLayerID = source.sortingLayerID;
        glow.sortingOrder = source.sortingOrder;
        var layer = new Layer
        {
            Source = source,
            Glow = glow,
            Standard = materials,
            Deferred = deferred,
            DeferredMotion = layout.MovesWithLeaf
                ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera
        };

        // Swap the source's single shared material, or the slots flagged in
        // SurfaceSlots, for deformation-free copies; Destroy restores them.
        if (layout.SurfaceSlots == 0 || source.sharedMaterials.Length == 1)
        {
            layer.Original = source.sharedMaterial;
            layer.Applied = SubstrateFor(layer.Original!);
            if (!ReferenceEquals(layer.Applied, layer.Original))
                source.sharedMaterial = layer.Applied!;
        }
        else
        {
            // SurfaceSlots is a bitmask over material slots; for example, 5 (binary 101) swaps
            // slots 0 and 2 and leaves the others as they are.
            var originals = source.sharedMaterials;
            var applied = (Material[])originals.Clone();
            var changed = false;
            for (var slot = 0; slot < applied.Length; slot++)
            {
                if ((layout.SurfaceSlots & (1 << slot)) == 0)
                    continue;
                applied[slot] = SubstrateFor(originals[slot]!);
                changed |= !ReferenceEquals(applied[slot], originals[slot]);
            }

            layer.SlotsOriginal = originals;
            layer.SlotsApplied = applied;
            if (changed)
                source.sharedMaterials = applied;
        }

        // The layer is registered only after the swap, so Destroy always has the original and
        // applied materials it needs to restore.
        Active.Add(layer);
        if (useNativeLod)
        {
            // Join the glow to the LOD groups up to the owning piece so it
            // is culled together with its source.
            for (var parent = source.transform; parent; parent = parent.parent)
            {
                var group = parent.GetComponent<LODGroup>();
                if (group && SetLodMembership(group, source, glow, attach: true))
                {
                    layer.NativeLods.Add(group);
                    if (layout.SurfaceSlots == 0) break;
                }
                // The walk stops at the transform that carries WearNTear, after checking that
                // transform's own LOD group. With no surface slots it stops earlier, at the first
                // group joined.
                if (parent.GetComponent<WearNTear>()) break;
            }
        }
        // Runs one visibility pass at once, so the glow does not wait for the next Tick.
        UpdateLayer(layer, GameCamera.instance
            ? GameCamera.instance.GetComponent<Camera>() : null);
        return layer;
    }

    private static Mesh? MakeMesh(AuthoredGrain.Layout layout, int tier)
    {
        var source = layout.Mesh;
        var uv = layout.Overlay!;
        var vertices = source.vertices;
        var normals = source.normals;
        // Requires a per-vertex overlay UV and a normal for each vertex, and rejects sources above
        // 5000 vertices.
        if (uv == null || uv.Length != vertices.Length || normals.Length != vertices.Length ||
            vertices.Length > 5000) return null;
        var pieceMatrix = layout.PieceMatrix;
        // A near-zero determinant means PieceMatrix collapses a direction, and the face normals
        // computed with it would be meaningless.
        if (Mathf.Abs(pieceMatrix.determinant) < 0.00001f) return null;

        var outVertices = new List<Vector3>();
        var outNormals = new List<Vector3>();
        var outUv = new List<Vector2>();
        var outSets = new List<int[]>();
        for (var part = 0; part < layout.Pattern.Length; part++)
        {
            if (layout.Pattern[part] < 0) continue;
            var triangles = source.GetTriangles(part);
            var kept = new List<int>(triangles.Length);
            for (var i = 0; i < triangles.Length; i += 3)
            {
                var a = triangles[i];
                var b = triangles[i + 1];
                var c = triangles[i + 2];
                // The face normal is taken in piece space with MultiplyVector, which ignores
                // translation, so the floor test sees the piece's orientation.
                var normal = Vector3.Cross(pieceMatrix.MultiplyVector(vertices[b] - vertices[a]),
                    pieceMatrix.MultiplyVector(vertices[c] - vertices[a])).normalized;
                // Horizontal floors keep only near-horizontal triangles.
                if (layout.HorizontalFloor && Mathf.Abs(normal.y) < 0.94f) continue;
                // Skip triangles with degenerate UVs or geometry.
                var projected = (uv[b].x - uv[a].x) * (uv[c].y - uv[a].y) -
                    (uv[b].y - uv[a].y) * (uv[c].x - uv[a].x);
                // projected is twice the triangle's signed area in overlay UV space. For example,
                // UVs (0,0), (1,0), (0,1) give 1 and pass; collinear UVs give 0 and the triangle
                // is skipped.
                if (Mathf.Abs(projected) < 0.000001f || normal.sqrMagnitude < 0.01f) continue;
                // Vertices are never shared. Each kept triangle gets three new vertices, so the
                // output has three times as many vertices as it has triangles.
                foreach (var vertex in new[] { a, b, c })
                {
                    kept.Add(outVertices.Count);
                    outVertices.Add(vertices[vertex]);
                    outNormals.Add(normals[vertex]);
                    outUv.Add(uv[vertex]);
                }
            }

            // Any used submesh with no kept triangles rejects the whole mesh. This keeps the
            // submesh count equal to the number of non-negative pattern entries that TryAttach
            // checks.
            if (kept.Count == 0) return null;
            outSets.Add(kept.ToArray());
        }

        // The 18000 cap allows up to 6000 kept triangles.
        if (outVertices.Count == 0 || outVertices.Count > 18000) return null;
        // Only tiers whose grade exists and is marked GrainOnly get a mesh.
        var grade = Grades.ByFinish(tier);
        if (grade == null || !grade.GrainOnly) return null;
        // The orange and purple tiers each get their own vertex colour; every other tier gets the
        // blue one.
        var color = tier == Grades.WayfinderOrange ? new Color(1f, 0.35f, 0.055f, 1f) : tier == Grades.WayfinderPurple
            ? new Color(0.65f, 0.22f, 1f, 1f) : new Color(0.18f, 0.54f, 1f, 1f);
        var mesh = new Mesh { name = source.name + " (Pitchit independent glow)" };
        var colors = Enumerable.Repeat(color, outVertices.Count).ToArray();

        mesh.vertices = outVertices.ToArray();
        mesh.uv = outUv.ToArray();
        mesh.normals = outNormals.ToArray();
        mesh.colors = colors;
        mesh.subMeshCount = outSets.Count;
        // Bounds are skipped for each submesh and computed once afterwards over all vertices.
        for (var part = 0; part < outSets.Count; part++)
            mesh.SetTriangles(outSets[part], part, false);
        mesh.RecalculateBounds();
        return mesh;
    }

    internal static void Dispose()
    {
        // Iterates over a snapshot, because Destroy removes each layer from Active, and restores
        // source materials before the copies are destroyed below.
        foreach (var item in Active.ToArray()) item.Destroy();
        foreach (var mesh in Geometry.Values)
            if (mesh) UnityEngine.Object.Destroy(mesh);
        foreach (var mask in Masks)
            if (mask) UnityEngine.Object.Destroy(mask);
        foreach (var material in Materials.Concat(DeferredMaterials))
            if (material) UnityEngine.Object.Destroy(material);
        // Every cache and load flag is cleared, so a later TryAttach reloads the shaders and
        // rebuilds meshes, masks and materials from scratch.
        Array.Clear(DeferredMaterials, 0, DeferredMaterials.Length);
        deferredShader = null;
        deferredAttempted = false;
        Geometry.Clear();
        Array.Clear(Masks, 0, Masks.Length);
        Array.Clear(Materials, 0, Materials.Length);
        foreach (var material in Substrates.Values)
            if (material) UnityEngine.Object.Destroy(material);
        Substrates.Clear();
        shader = null;
        loadAttempted = false;
        // Strength returns to 0, so newly created materials start with no glow and full
        // deformation until SetIntensity is called.
        nextVisibility = intensity = 0f;
    }
}
