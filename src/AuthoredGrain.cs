/*
 * Gives wooden building pieces per-board glowing grain masks whose emission follows the time of
 * day. Four embedded mask images load once, on first use. Find checks a piece's mesh and then
 * caches a Layout for it, built here or by WallLayout. A Layout splits the mesh into one submesh
 * per board and gives each board overlay UVs along its long axis. Materials registered through
 * Track keep their base emission colour, and Tick rescales it at most ten times a second from
 * GlowAt. Dispose releases every mesh and texture and resets state, so loading can run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pitchit
{
    internal static class AuthoredGrain
    {
        /// <summary>
        /// Property IDs are looked up once and reused for every HasProperty and SetColor call
        /// below.
        /// </summary>
        private static readonly int Main = Shader.PropertyToID("_MainTex"), Map = Shader.PropertyToID("_EmissionMap"), Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Stable hashes of prefab names, compared with the prefab argument passed to Find.
        /// </summary>
        private static readonly int Floor = "wood_floor".GetStableHashCode(), Stair = "wood_stair".GetStableHashCode(), Beam = "wood_beam".GetStableHashCode();
        private static readonly int Post = "wood_pole".GetStableHashCode();
        internal static readonly int HalfBeam = "wood_beam_1".GetStableHashCode(), LongPost = "wood_pole2".GetStableHashCode();
        /// <summary>
        /// Key is the source mesh, prefab hash, individual floor board index and hashes of the
        /// first three matrix columns. Translation is left out, and Build only uses positions
        /// relative to a board's centre, so pieces that share orientation and scale share one
        /// Layout. Failed builds are stored as null and are not retried.
        /// </summary>
        private static readonly Dictionary<Tuple<Mesh, int, int, int, int, int>, Layout> Layouts = new Dictionary<Tuple<Mesh, int, int, int, int, int>, Layout>();
        /// <summary>
        /// Maps each tracked material to its unscaled emission colour, so Tick can rescale it from
        /// the base colour each time.
        /// </summary>
        private static readonly Dictionary<Material, Color> Active = new Dictionary<Material, Color>();
        private static readonly Texture2D[] Masks = new Texture2D[4];
        /// <summary>
        /// tried makes Load run only once; ready records whether it succeeded. next is the unscaled
        /// time of the next glow update, and intensity is the current glow from 0 to 1.
        /// </summary>
        private static bool tried, ready; private static float next, intensity;

        internal sealed class Layout
        {
            /// <summary>
            /// Pattern holds one mask index per submesh, with -1 for a submesh that gets no mask.
            /// Overlay holds UVs for the source vertices and is not written into Mesh.
            /// </summary>
            internal Mesh Mesh; internal int[] Pattern; internal Vector2[] Overlay;
            internal Matrix4x4 PieceMatrix; internal bool HorizontalFloor, MovesWithLeaf;
            internal int SurfaceSlots;
            internal void Destroy() { if (Mesh) UnityEngine.Object.Destroy(Mesh); }
        }

        /// <summary>
        /// Returns null whenever loading failed. pattern must be 0 to 3.
        /// </summary>
        internal static Texture2D GetOriginalMask(int pattern) { return Load() ? Masks[pattern] : null; }

        private static bool Load()
        {
            // One attempt only, even after a failure, until Dispose clears the flags.
            if (tried) return ready;
            tried = true;
            try
            {
                Assembly assembly = typeof(AuthoredGrain).Assembly;
                for (int index = 0; index < 4; index++)
                {
                    string name = "Pitchit.Wayfinder.board-" + index + "-rings";
                    using (Stream s = assembly.GetManifestResourceStream(name + ".png"))
                    {
                        if (s == null) throw new InvalidOperationException("missing " + name);
                        using (MemoryStream image = new MemoryStream())
                        {
                            s.CopyTo(image);
                            // The 2x2 size is a placeholder that LoadImage replaces with the
                            // image's real size.
                            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, true) {
                                name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                            Masks[index] = texture;
                            // LoadImage is found by reflection in the image conversion module. A
                            // missing method or undecodable bytes throws, which skips ready =
                            // true.
                            MethodInfo load = AccessTools.Method(Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule"),
                                "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                            if (load == null || !(bool)load.Invoke(null, new object[] { texture, image.ToArray(), false }))
                                throw new InvalidOperationException("invalid " + name);
                        }
                    }
                }
                ready = true;
            }
            catch (Exception ex) { Plugin.Warn("Original paired Wayfinder art disabled: " + ex.Message); }
            return ready;
        }

        /// <summary>
        /// A material qualifies only if its shader has main texture, emission map and emission
        /// colour properties, and the masks loaded.
        /// </summary>
        internal static bool CanBind(Material m) { return m && m.HasProperty(Main) && m.HasProperty(Map) && m.HasProperty(Emission) && Load(); }
        internal static void Track(Material material, Color emission)
        {
            // Applies the current glow at once, so the material is already correct before the next
            // Tick.
            material.SetColor(Emission, emission * intensity);
            material.EnableKeyword("_EMISSION");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            Active[material] = emission;
        }
        /// <summary>
        /// Compares as a plain object, so a material Unity has already destroyed can still be
        /// removed from Active.
        /// </summary>
        internal static void Unbind(Material m) { if ((object)m != null) Active.Remove(m); }

        internal static bool NightVisible { get { return intensity > 0f; } }
        /// <summary>
        /// Glow is 1 before 0.22 and after 0.78, 0 between 0.30 and 0.70, with smooth ramps
        /// between. At 0.26 the dusk ramp is halfway, so glow is 0.5. At 0.5 both ramps are 1, the
        /// minimum is 1 and glow is 0.
        /// </summary>
        internal static float GlowAt(float dayFraction)
        {
            float day = Mathf.Repeat(dayFraction, 1f);
            float dusk = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.22f, 0.30f, day));
            float dawn = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.70f, 0.78f, day));
            return 1f - Mathf.Min(dusk, dawn);
        }

        internal static void Tick()
        {
            // Runs every frame, ahead of the throttle.
            WayfinderSurface.Tick();
            // Unscaled time keeps the 0.1 second throttle independent of time scale.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.1f;
            if (!EnvMan.instance) return;
            // A debug time override takes precedence over the real day fraction.
            float glow = GlowAt(EnvMan.instance.m_debugTimeOfDay ? EnvMan.instance.m_debugTime : EnvMan.instance.GetDayFraction());
            if (intensity == glow) return;
            // True only when the glow crosses zero, from off to on or back. Only then is the
            // boundary refresh called.
            bool receivers = (intensity > 0f) != (glow > 0f);
            intensity = glow;
            WayfinderSurface.SetIntensity(glow);
            if (receivers) Finishes.RefreshWayfinderBoundary();
            // Entries whose material was destroyed are skipped but stay in Active until Unbind or
            // Dispose.
            foreach (KeyValuePair<Material, Color> pair in Active)
                if (pair.Key) pair.Key.SetColor(Emission, pair.Value * intensity);
        }

        internal static Layout Find(WearNTear w, int prefab, MeshFilter filter)
        {
            // Matrix components are rounded to thousandths, so tiny float differences still give
            // the same key.
            Func<float, int> F = value => Mathf.RoundToInt(value * 1000f);
            Func<Vector4, int> Hash = v => (F(v.x) * 73856093) ^ (F(v.y) * 19349663) ^ (F(v.z) * 83492791);
            // Filters whose name contains "lod" are never given a layout.
            if (!filter || !filter.sharedMesh || !FloorBoards.IsGoodOrWorn(w, filter.transform) || filter.name.IndexOf("lod", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            bool isFloor = prefab == Floor, isStair = prefab == Stair, isBeam = prefab == Beam || prefab == Post || prefab == HalfBeam || prefab == LongPost;
            bool isWall = WallLayout.Handles(prefab);
            if (!isFloor && !isStair && !isBeam && !isWall) return null;
            Mesh native = filter.sharedMesh;
            if (!native.isReadable || native.subMeshCount != 1) return null;
            // A non-negative value is a single floor board and later becomes its mask index. -1
            // means a whole floor mesh, accepted only by its two known names.
            int direct = isFloor ? FloorBoards.Individual(filter) : -1;
            if (isFloor && direct < 0 && native.name != "wood_floor_new" && native.name != "wood_floor_worn") return null;
            if (isStair && native.name != "wood_stair_new" && native.name != "wood_stair_worn" && native.vertexCount != 66) return null;
            if (isBeam && (native.vertexCount != 66 || native.name != "Cube_Cube_Material")) return null;
            // Maps filter-local points into the piece's own space. It is stored as PieceMatrix and
            // also hashed into the cache key.
            Matrix4x4 toPiece = w.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            var key = Tuple.Create(native, prefab, direct, Hash(toPiece.GetColumn(0)), Hash(toPiece.GetColumn(1)), Hash(toPiece.GetColumn(2)));
            if (Layouts.TryGetValue(key, out var value)) return value;
            try
            {
                value = isWall ? WallLayout.Build(native, toPiece, prefab) : Build(native, toPiece, isFloor, isStair, direct);
                if (value != null) { value.PieceMatrix = toPiece; value.HorizontalFloor = isFloor; }
            }
            catch (Exception ex) { Plugin.Warn("Paired Wayfinder mesh bypass for " + native.name + ": " + ex.Message); }
            Layouts[key] = value; return value;
        }

        private static Layout Build(Mesh native, Matrix4x4 matrix, bool floor, bool stair, int directFloor)
        {
            List<int[]> submeshes = new List<int[]>(); List<int> pattern = new List<int>();
            string name = native.name;
            // A whole floor is split into five submeshes. The first four boards get masks 0 to 3;
            // the fifth keeps its triangles but is marked -1 and gets no overlay.
            if (floor && directFloor < 0)
            {
                Mesh split = FloorBoards.Split(native);
                if (!split || split.subMeshCount != 5) return null;
                for (int i = 0; i < 5; i++) { submeshes.Add(split.GetTriangles(i)); pattern.Add(i < 4 ? i : -1); }
            }
            else if (stair && (name == "wood_stair_new" || name == "wood_stair_worn"))
            {
                // A stair is six 66-vertex boards, each owning exactly 132 indices. Every triangle
                // must lie inside one 66-vertex block, and the block number is the bucket.
                if (native.vertexCount != 396) return null;
                int[] triangles = native.GetTriangles(0);
                if (triangles.Length != 792) return null;
                List<int>[] buckets = Enumerable.Range(0, 6).Select(i => new List<int>(132)).ToArray();
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int index = triangles[i] / 66;
                    if (index != triangles[i + 1] / 66 || index != triangles[i + 2] / 66) return null;
                    buckets[index].Add(triangles[i]); buckets[index].Add(triangles[i + 1]); buckets[index].Add(triangles[i + 2]);
                }
                if (buckets.Any(x => x.Count != 132)) return null;
                for (int i = 0; i < 6; i++) { submeshes.Add(buckets[i].ToArray()); pattern.Add(i); }
            }
            else
            {
                // Single board, beam or post: all 66 vertices form one part. Its mask is the
                // direct floor index, or 0.
                if (native.vertexCount != 66) return null;
                int[] triangles = native.GetTriangles(0);
                if (triangles.Length != 132) return null;
                submeshes.Add(triangles); pattern.Add(Mathf.Max(0, directFloor));
            }
            Vector3[] vertices = native.vertices; Vector2[] uv = native.uv;
            if (vertices.Length != uv.Length) return null;
            Vector3[] piece = vertices.Select(matrix.MultiplyPoint3x4).ToArray();
            int nextStep = 0, nextLeaf = 0;
            for (int part = 0; part < submeshes.Count; part++)
            {
                if (pattern[part] < 0) continue;
                int[] indices = submeshes[part].Distinct().ToArray();
                if (indices.Length != 66) return null;
                Vector3 min = indices.Select(i => piece[i]).Aggregate(Vector3.Min), range = indices.Select(i => piece[i]).Aggregate(Vector3.Max) - min;
                Vector3 center = indices.Select(i => piece[i]).Aggregate(Vector3.zero, (a, b) => a + b) / indices.Length;
                Vector3 axis = range.x >= range.y && range.x >= range.z ? Vector3.right : (range.y >= range.z ? Vector3.up : Vector3.forward);
                // Up to eight power iterations on the point spread turn the initial largest-extent
                // axis toward the board's long axis. The loop stops early if the spread is
                // degenerate.
                for (int pass = 0; pass < 8; pass++)
                {
                    Vector3 accumulator = Vector3.zero;
                    foreach (int i in indices) { Vector3 p = piece[i] - center; accumulator += p * Vector3.Dot(p, axis); }
                    if (accumulator.sqrMagnitude < 1e-6f) break;
                    axis = accumulator.normalized;
                }
                // Flips an axis that points strongly negative, so mirrored boards get the same UV
                // direction.
                if (axis.y < -.65f || axis.z < -.65f || axis.x < -.65f) axis = -axis;
                if (stair && submeshes.Count == 6)
                {
                    if (Mathf.Abs(axis.x) > .91f) pattern[part] = nextStep++;
                    else if (Mathf.Abs(axis.z) > .47f && Mathf.Abs(axis.y) > .3f) pattern[part] = nextLeaf++ + 1;
                    else return null;
                }
                // Floors measure width along piece x. Other boards project a fixed skewed vector
                // off the axis, with a different vector when the axis is near vertical.
                Vector3 cross = floor ? Vector3.right : Vector3.ProjectOnPlane(
                    Mathf.Abs(axis.y) > .8f ? new Vector3(.92f, 0, .32f) : new Vector3(.72f, .37f, .71f), axis).normalized;
                if (cross.sqrMagnitude < .1f) return null;
                float[] d = indices.Select(i => Vector3.Dot(piece[i] - center, axis)).ToArray(), c = indices.Select(i => Vector3.Dot(piece[i] - center, cross)).ToArray();
                float length = d.Max() - d.Min(), width = c.Max() - c.Min();
                // A board must be at least 0.3 long, 0.06 wide and 1.23 times longer than wide.
                if (length < .3f || width < .06f || length < width * 1.23f) return null;
                // u runs 0 to 1 across the board and v runs 0 to 1 along it. For a board 2 long, a
                // vertex at d = -1 gets v = 0 and one at d = 1 gets v = 1.
                for (int i = 0; i < indices.Length; i++)
                    uv[indices[i]] = new Vector2((c[i] - c.Min()) / width, (d[i] - d.Min()) / length);
            }
            if (stair && submeshes.Count == 6 && (nextStep != 4 || nextLeaf != 2)) return null;
            Mesh mesh = UnityEngine.Object.Instantiate(native);
            mesh.name = native.name + " (Pitchit authored Wayfinder)";
            mesh.subMeshCount = submeshes.Count;
            // Bounds are not recalculated per submesh; the original bounds are copied back
            // instead.
            for (int i = 0; i < submeshes.Count; i++) mesh.SetTriangles(submeshes[i], i, false);
            mesh.bounds = native.bounds;
            return new Layout { Mesh = mesh, Pattern = pattern.ToArray(), Overlay = uv };
        }

        internal static void Dispose()
        {
            foreach (Layout layout in Layouts.Values) if (layout != null) layout.Destroy();
            foreach (Texture2D texture in Masks) if (texture) UnityEngine.Object.Destroy(texture);
            // Resetting tried and ready lets the next Load read the masks again.
            Active.Clear(); Layouts.Clear(); tried = ready = false; next = intensity = 0;
        }
    }
}
