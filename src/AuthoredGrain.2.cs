/*
 * Loads four paired wood and ring textures once from embedded resources and binds them into a
 * material's main and emission maps, dimming the emission by time of day. It also builds per-piece
 * mesh copies whose triangles are split into submeshes with freshly computed board UVs. Find
 * filters candidate meshes, caches what Build returns (failures included) under a key of mesh,
 * prefab, board index and placement, and hands back a Layout whose Pattern entry per submesh picks
 * the texture pair that Bind applies. Tick rescales every bound material's emission, and Dispose
 * destroys all created meshes and textures and resets state so loading can run again.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Pitchit
{
    // Additive runtime art only. If any check fails, the native mesh remains.
    internal static class AuthoredGrain
    {
        static readonly int Main = Shader.PropertyToID("_MainTex");
        static readonly int Map = Shader.PropertyToID("_EmissionMap");
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Stable hashes of prefab names, compared against the prefab argument of Find to pick
        /// floor, stair or beam/post handling.
        /// </summary>
        static readonly int Floor = "wood_floor".GetStableHashCode(), Stair = "wood_stair".GetStableHashCode(), Beam = "wood_beam".GetStableHashCode(), Post = "wood_pole".GetStableHashCode();
        /// <summary>
        /// Key is mesh, prefab, individual floor board index and hashes of the first three
        /// placement-matrix columns, so the same mesh placed differently gets its own layout.
        /// </summary>
        static readonly Dictionary<Tuple<Mesh, int, int, int, int, int>, Layout> Layouts = new Dictionary<Tuple<Mesh, int, int, int, int, int>, Layout>();
        /// <summary>
        /// Unscaled emission colour per bound material, kept so Tick can multiply it by the current
        /// intensity.
        /// </summary>
        static readonly Dictionary<Material, Color> Active = new Dictionary<Material, Color>();
        /// <summary>
        /// tried makes Load run once; ready is its result, and both stay fixed until Dispose.
        /// </summary>
        static bool tried, ready;
        /// <summary>
        /// Index i holds board-i art, so a pattern number in 0 to 3 indexes both arrays.
        /// </summary>
        static readonly Texture2D[] Woods = new Texture2D[4], Masks = new Texture2D[4];
        static float next, intensity = 1;

        /// <summary>
        /// Pattern[i] is the texture index for submesh i, or -1 where the submesh gets no authored
        /// art.
        /// </summary>
        internal sealed class Layout { internal Mesh Mesh; internal int[] Pattern; }

        static bool Load()
        {
            if (tried) return ready;
            tried = true;
            try
            {
                Assembly assembly = typeof(AuthoredGrain).Assembly;
                // Eight resources: for each board i, the wood image then its rings mask.
                for (int i = 0; i < 4; i++) for (int kind = 0; kind < 2; kind++)
                {
                    bool mask = kind == 1;
                    string name = "Pitchit.Wayfinder.board-" + i + "-" + (mask ? "rings" : "wood");
                    using (Stream resource = assembly.GetManifestResourceStream(name + ".png")) {
                        if (resource == null) throw new InvalidOperationException("missing " + name);
                        byte[] bytes;
                        using (MemoryStream memory = new MemoryStream()) { resource.CopyTo(memory); bytes = memory.ToArray(); }
                        // The last argument marks only the mask texture as linear, so the wood
                        // image is sampled as sRGB colour while the mask stays raw.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, mask) { name = name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                        (mask ? Masks : Woods)[i] = texture;
                        // ImageConversion.LoadImage is found by reflection; passing true as the
                        // third argument marks the texture non-readable after upload.
                        MethodInfo load = AccessTools.Method(Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule"), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                        // Any failure throws into the catch below, leaving ready false so every
                        // later Bind is refused.
                        if (load == null || !(bool)load.Invoke(null, new object[] { texture, bytes, true })) throw new InvalidOperationException("invalid " + name);
                    }
                }
                ready = true;
            }
            catch (Exception e) { Plugin.Warn("Original paired Wayfinder art disabled: " + e.Message); }
            return ready;
        }

        /// <summary>
        /// Load is evaluated last, so textures are only loaded once a material with all three
        /// properties is offered.
        /// </summary>
        internal static bool CanBind(Material m) { return m && m.HasProperty(Main) && m.HasProperty(Map) && m.HasProperty(Emission) && Load(); }
        /// <summary>
        /// pattern indexes Woods and Masks, so it must be 0 to 3; emission is stored unscaled and
        /// applied times the current intensity.
        /// </summary>
        internal static bool Bind(Material m, int pattern, Color emission)
        {
            if (!CanBind(m)) return false;
            m.SetTexture(Main, Woods[pattern]);
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            m.SetTexture(Map, Masks[pattern]);
            m.SetTextureScale("_EmissionMap", Vector2.one);
            m.SetTextureOffset("_EmissionMap", Vector2.zero);
            m.SetColor(Emission, emission * intensity);
            m.EnableKeyword("_EMISSION");
            // Clearing the flags keeps the emission out of global illumination.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            Active[m] = emission;
            return true;
        }
        /// <summary>
        /// The object cast lets a destroyed material, which compares equal to null in Unity, still
        /// be removed.
        /// </summary>
        internal static void Unbind(Material m) { if ((object)m != null) Active.Remove(m); }
        internal static void Tick()
        {
            // Throttled to one update per 0.35 s of unscaled time, and idle while nothing is
            // bound.
            if (Active.Count == 0 || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.35f;
            if (!EnvMan.instance) return;
            // Example: at day fraction 0.5 wake and sleep are both 1, giving target 0.16; at 0.1
            // wake is 0, giving target 1, with eased ramps over 0.22–0.29 and 0.7–0.78.
            float day = EnvMan.instance.GetDayFraction(), wake = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.22f, 0.29f, day)), sleep = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.7f, 0.78f, day));
            float target = Mathf.Lerp(1, 0.16f, Mathf.Min(wake, sleep));
            // Changes under 0.008 are skipped to avoid touching every material for an invisible
            // step.
            if (Mathf.Abs(intensity - target) < 0.008f) return;
            intensity = target;
            // Destroyed materials are skipped here but stay in Active until Unbind removes them.
            foreach (KeyValuePair<Material,Color> light in Active) if (light.Key) light.Key.SetColor(Emission, light.Value * intensity);
        }

        internal static Layout Find(WearNTear owner, int prefab, MeshFilter filter)
        {
            // Rounds to thousandths, so 0.12345 becomes 123 and tiny float noise maps to the same
            // key.
            int F(float value) { return Mathf.RoundToInt(value * 1000f); }
            int Hash(Vector4 value) { return F(value.x) * 73856093 ^ F(value.y) * 19349663 ^ F(value.z) * 83492791; }
            // Rejects missing meshes, pieces FloorBoards does not accept as good or worn, and
            // renderers whose name contains "lod".
            if (!filter || !filter.sharedMesh || !FloorBoards.IsGoodOrWorn(owner, filter.transform) || filter.name.IndexOf("lod", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            bool floor = prefab == Floor, stair = prefab == Stair, posted = prefab == Beam || prefab == Post;
            if (!floor && !stair && !posted) return null;
            Mesh native = filter.sharedMesh;
            if (!native.isReadable || native.subMeshCount != 1) return null;
            // -1 means not a floor, or FloorBoards found no individual board for this filter.
            int directFloor = floor ? FloorBoards.Individual(filter) : -1;
            // Only the two original floor meshes or an individual board are reworked.
            if (floor && directFloor < 0 && native.name != "wood_floor_new" && native.name != "wood_floor_worn") return null;
            // Keep vanilla native on any unverified stairs rather than cutting perimeter or belly sections.
            if (stair && native.name != "wood_stair_new" && native.name != "wood_stair_worn" && native.vertexCount != 66) return null;
            // Beams and posts must be the single 66-vertex cube mesh.
            if (posted && (native.vertexCount != 66 || native.name != "Cube_Cube_Material")) return null;
            // Maps mesh space into the owner's space, so layouts are measured in piece axes.
            Matrix4x4 matrix = owner.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            Tuple<Mesh, int, int, int, int, int> key = Tuple.Create(native, prefab, directFloor, Hash(matrix.GetColumn(0)), Hash(matrix.GetColumn(1)), Hash(matrix.GetColumn(2)));
            Layout cached;
            // A cached null is returned too, so a failed mesh is not rebuilt.
            if (Layouts.TryGetValue(key, out cached)) return cached;
            Layout made = null;
            try { made = Build(native, matrix, floor, stair, directFloor); }
            catch (Exception e) { Plugin.Warn("Paired Wayfinder mesh bypass for " + native.name + ": " + e.Message); }
            // Stores null on rejection or exception as well as a built layout.
            Layouts[key] = made;
            return made;
        }

        static Layout Build(Mesh native, Matrix4x4 matrix, bool floor, bool stair, int directFloor)
        {
            List<int[]> parts = new List<int[]>(); List<int> patterns = new List<int>();
            string name = native.name; Vector3[] vertices; Vector2[] uvs;
            int slabs, ties;
            // Whole floor mesh: split into five submeshes, the first four getting patterns 0 to 3
            // and the fifth -1, which the UV pass skips.
            if (floor && directFloor < 0)
            {
                Mesh split = FloorBoards.Split(native); if (!split || split.subMeshCount != 5) return null;
                for (int i = 0; i < 5; i++) { parts.Add(split.GetTriangles(i)); patterns.Add(i < 4 ? i : -1); }
            }
            else if (stair && (name == "wood_stair_new" || name == "wood_stair_worn"))
            {
                // 396 vertices are six 66-vertex blocks; each triangle is assigned to a block by
                // index / 66 and must not straddle two.
                if (native.vertexCount != 396) return null;
                int[] mesh = native.GetTriangles(0); if (mesh.Length != 792) return null;
                List<int>[] pieces = Enumerable.Range(0, 6).Select(_ => new List<int>(132)).ToArray();
                for (int i = 0; i < mesh.Length; i += 3) {
                    int owner = mesh[i] / 66; if (owner != mesh[i + 1] / 66 || owner != mesh[i + 2] / 66) return null;
                    pieces[owner].Add(mesh[i]); pieces[owner].Add(mesh[i + 1]); pieces[owner].Add(mesh[i + 2]);
                }
                // Each block must end with 132 indices, i.e. 44 triangles.
                if (pieces.Any(x => x.Count != 132)) return null;
                for (int p = 0; p < 6; p++) { parts.Add(pieces[p].ToArray()); patterns.Add(p); }
            }
            else
            {
                if (native.vertexCount != 66) return null;
                int[] mesh = native.GetTriangles(0); if (mesh.Length != 132) return null;
                // A single board keeps its FloorBoards index, and other pieces get pattern 0.
                parts.Add(mesh); patterns.Add(Mathf.Max(0, directFloor));
            }
            // uvs is a copy that gets rewritten and assigned to the clone, leaving the native mesh
            // untouched.
            vertices = native.vertices; uvs = native.uv;
            if (vertices.Length != uvs.Length) return null;
            Vector3[] piece = vertices.Select(matrix.MultiplyPoint3x4).ToArray();
            slabs = 0; ties = 0;
            for (int part = 0; part < parts.Count; part++)
            {
                if (patterns[part] < 0) continue;
                // Every art-bearing part must touch exactly 66 distinct vertices.
                int[] use = parts[part].Distinct().ToArray(); if (use.Length != 66) return null;
                Vector3 center = use.Select(i => piece[i]).Aggregate(Vector3.zero, (a, b) => a + b) / use.Length;
                Vector3 span = use.Select(i => piece[i]).Aggregate(Vector3.Max) - use.Select(i => piece[i]).Aggregate(Vector3.Min);
                // Starting direction is the axis of the largest bounding extent.
                Vector3 direction = span.x >= span.y && span.x >= span.z ? Vector3.right : span.y >= span.z ? Vector3.up : Vector3.forward;
                // Power iteration on the vertex covariance: up to eight passes pull direction
                // toward the part's long axis, stopping if the sum degenerates.
                for (int pass = 0; pass < 8; pass++) {
                    Vector3 accumulated = Vector3.zero;
                    foreach (int i in use) { Vector3 offset = piece[i] - center; accumulated += offset * Vector3.Dot(offset, direction); }
                    if (accumulated.sqrMagnitude < 0.000001f) break;
                    direction = accumulated.normalized;
                }
                // Flips a strongly negative axis so both signs the iteration can settle on give
                // the same orientation.
                if (direction.y < -0.65f || direction.z < -0.65f || direction.x < -0.65f) direction = -direction;
                // Stair parts along x become slabs numbered 0, 1, 2…; steep parts tilted in z and
                // y become ties numbered 1, 2…; anything else rejects the stair.
                if (stair && parts.Count == 6) { if (Mathf.Abs(direction.x) > 0.91f) patterns[part] = slabs++; else if (Mathf.Abs(direction.z) > 0.47f && Mathf.Abs(direction.y) > 0.3f) patterns[part] = ties++ + 1; else return null; }
                // Floors use owner right as tangent; other parts project a fixed skewed reference,
                // chosen by whether the axis is near vertical, onto the plane across the axis.
                Vector3 tangent = floor ? Vector3.right : Vector3.ProjectOnPlane(Mathf.Abs(direction.y) > 0.8f ? new Vector3(0.92f, 0f, 0.32f) : new Vector3(0.72f, 0.37f, 0.71f), direction).normalized;
                if (tangent.sqrMagnitude < 0.1f) return null;
                float[] radial = use.Select(i => Vector3.Dot(piece[i] - center, direction)).ToArray();
                float[] lateral = use.Select(i => Vector3.Dot(piece[i] - center, tangent)).ToArray();
                float width = radial.Max() - radial.Min(), depth = lateral.Max() - lateral.Min();
                // Example: width 2.0 and depth 0.2 pass; width must be at least 0.3 and at least
                // 1.23 times depth.
                if (width < 0.3f || depth < 0.06f || width < depth * 1.23f) return null;
                // U spans 0 to 1 across the board and V 0 to 1 along it, so each board shows one
                // whole tile.
                for (int i = 0; i < use.Length; i++) uvs[use[i]] = new Vector2((lateral[i] - lateral.Min()) / depth, (radial[i] - radial.Min()) / width);
            }
            // A six-block stair must have produced exactly four slabs and two ties.
            if (stair && parts.Count == 6 && (slabs != 4 || ties != 2)) return null;
            Mesh mutated = UnityEngine.Object.Instantiate(native); mutated.name = native.name + " (Pitchit authored Wayfinder)";
            mutated.uv = uvs; mutated.subMeshCount = parts.Count;
            // Bounds are not recalculated but copied from the native mesh below, since vertices
            // are unchanged.
            for (int i = 0; i < parts.Count; i++) mutated.SetTriangles(parts[i], i, false);
            mutated.bounds = native.bounds;
            return new Layout { Mesh = mutated, Pattern = patterns.ToArray() };
        }
        internal static void Dispose()
        {
            foreach (Layout layout in Layouts.Values) if (layout?.Mesh) UnityEngine.Object.Destroy(layout.Mesh);
            foreach (Texture2D texture in Woods.Concat(Masks)) if (texture) UnityEngine.Object.Destroy(texture);
            Active.Clear(); Layouts.Clear(); tried = false; ready = false; next = 0; intensity = 1;
        }
    }
}
