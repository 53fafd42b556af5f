/*
 * Builds and caches grain overlay meshes for the listed wooden building pieces. Find rejects
 * renderers whose mesh, material count or visibility doesn't fit, marks the wood materials in a
 * bit mask, and looks up a cache keyed by mesh, prefab, mask and rounded transform. On a miss,
 * Build runs once and its result, null included, is stored. Build gets positions and normals from
 * the mesh, or from SteepMeshRead for unreadable steep meshes. It splits the wood triangles into
 * parts, finds each part's long axis, and emits triangles with 0..1 coordinates across and along
 * that axis. Dispose destroys every cached layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pitchit
{
    internal static class StarterGrain
    {
        /// <summary>
        /// Hashed with GetStableHashCode into Prefabs; Handles accepts these plus SteepNames, and
        /// only steep ones may use GPU readback in Find.
        /// </summary>
        internal static readonly string[] Names =
        {
            "wood_wall_quarter", "wood_floor_1x1", "wood_stepladder", "wood_beam_26", "wood_beam_45",
            "wood_wall_roof_a", "wood_wall_roof_45", "wood_wall_roof_upsidedown", "wood_wall_roof_45_upsidedown",
            "wood_wall_roof_top", "wood_wall_roof_top_45", "wood_roof", "wood_roof_45", "wood_roof_icorner",
            "wood_roof_icorner_45", "wood_roof_ocorner", "wood_roof_ocorner_45", "wood_roof_top",
            "wood_roof_top_45", "wood_door", "wood_gate", "wood_window", "wood_fence", "wood_fence_gate",
            "stake_wall"
        };

        private static readonly HashSet<int> Prefabs = new HashSet<int>(Names.Select(n => n.GetStableHashCode()));
        private static readonly int SmallFloor = "wood_floor_1x1".GetStableHashCode();
        private static readonly int Fence = "wood_fence".GetStableHashCode();
        private static readonly int FenceGate = "wood_fence_gate".GetStableHashCode();
        private static readonly int Stake = "stake_wall".GetStableHashCode();
        /// <summary>
        /// Pieces in this set get a cache key built from scale alone and a bandShift derived from
        /// their transform chain.
        /// </summary>
        private static readonly HashSet<int> Moving = new HashSet<int>(
            new[] { "wood_door", "wood_gate", "wood_window", "wood_fence_gate" }.Select(n => n.GetStableHashCode()));
        internal static readonly string[] SteepNames =
        {
            "wood_beam_67", "wood_wall_roof_67_a", "wood_wall_roof_67_upsidedown", "wood_wall_roof_top_67",
            "wood_roof_67", "wood_roof_icorner_67", "wood_roof_ocorner_67", "wood_roof_top_67"
        };
        private static readonly HashSet<int> SteepPrefabs =
            new HashSet<int>(SteepNames.Select(n => n.GetStableHashCode()));
        internal static bool IsSteepWood(int prefab) => SteepPrefabs.Contains(prefab);
        internal static bool Handles(int prefab) => Prefabs.Contains(prefab) || IsSteepWood(prefab);
        internal static bool IsFloor(int prefab) => prefab == SmallFloor;

        /// <summary>
        /// A renderer counts as visible if an LODGroup lists it. Otherwise it must be enabled, and
        /// every object from the renderer up to the first of m_new, m_worn or m_broken must be
        /// active. If none of those three is met on the way to the piece root, the renderer's own
        /// activeSelf decides.
        /// </summary>
        internal static bool NativeVisible(WearNTear w, MeshRenderer r)
        {
            if (!r.enabled && !SeenByLod(w, r)) return false;
            if (SeenByLod(w, r)) return true;
            for (Transform t = r.transform; t && t != w.transform; t = t.parent)
            {
                if (t.gameObject == w.m_new || t.gameObject == w.m_worn || t.gameObject == w.m_broken) return true;
                if (!t.gameObject.activeSelf) return false;
            }
            return r.gameObject.activeSelf;
        }

        /// <summary>
        /// Walks from the renderer up to and including the piece root, stopping there, and reports
        /// whether any LODGroup on that path lists this exact renderer.
        /// </summary>
        private static bool SeenByLod(WearNTear w, MeshRenderer r)
        {
            for (Transform t = r.transform; t; t = t.parent)
            {
                LODGroup group = t.GetComponent<LODGroup>();
                if (group && group.GetLODs().Any(l => Array.IndexOf(l.renderers, r) >= 0)) return true;
                if (t == w.transform) break;
            }
            return false;
        }

        /// <summary>
        /// Rounds to a 0.001 grid so transforms differing only by float noise share a cache key;
        /// for example (0.70712, 0, 1) becomes (707, 0, 1000).
        /// </summary>
        private static Vector3Int Quantize(Vector3 v) => Vector3Int.RoundToInt(v * 1000f);

        internal static AuthoredGrain.Layout Find(WearNTear w, int prefab, MeshRenderer r, Material[] mats,
            out int bandShift)
        {
            bandShift = 0;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            // The submesh count must match the material count because bit i of the wood mask
            // stands for both material i and submesh i.
            if (!mesh || (!mesh.isReadable && !IsSteepWood(prefab)) || mesh.vertexCount > 1600 ||
                mesh.vertexCount < 16 || mats.Length != mesh.subMeshCount || mats.Length > 8 ||
                !NativeVisible(w, r)) return null;
            // Bit mask of wood materials; materials 0 and 2 being wood gives 5. With at most eight
            // materials it fits easily in an int.
            int wood = 0;
            for (int i = 0; i < mats.Length; i++)
                if (Finishes.IsWood(mats[i]) && AuthoredGrain.CanBind(mats[i])) wood |= 1 << i;
            if (wood == 0) return null;
            // Maps the renderer's mesh space into the piece root's space.
            Matrix4x4 toPiece = w.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
            Matrix4x4 key = Moving.Contains(prefab) ? Matrix4x4.Scale(r.transform.lossyScale) : toPiece;
            if (Moving.Contains(prefab))
                for (Transform a = r.transform; a && a != w.transform; a = a.parent)
                    bandShift = bandShift + a.name.GetStableHashCode() + Quantize(a.localPosition).GetHashCode() & 3;
            var id = Tuple.Create(mesh, prefab, wood, Quantize(key.GetColumn(0)), Quantize(key.GetColumn(1)),
                Quantize(key.GetColumn(2)));
            // Failed builds are cached as null too, so a mesh that fails or throws is never
            // rebuilt for the same key.
            if (Layouts.TryGetValue(id, out AuthoredGrain.Layout hit)) return hit;
            try { hit = Build(mesh, prefab, wood, key); }
            catch (Exception e) { Plugin.Warn("Starter Wayfinder mesh bypass for " + mesh.name + ": " + e.Message); }
            Layouts[id] = hit;
            return hit;
        }

        /// <summary>
        /// Splits an index list into equal slices of triCount indices. Each slice must use exactly
        /// span distinct, consecutive vertex numbers, and no vertex may appear in two slices; any
        /// mismatch returns null. With span 66 and triCount 132, 264 indices yield two parts.
        /// </summary>
        private static List<int[]> Parts(int[] indices, int span, int triCount)
        {
            if (indices.Length == 0 || indices.Length % triCount != 0) return null;
            List<int[]> groups = new List<int[]>();
            for (int i = 0; i < indices.Length; i += triCount)
            {
                int[] g = new int[triCount];
                Array.Copy(indices, i, g, 0, triCount);
                int low = g.Min();
                if (g.Max() - low + 1 != span || g.Distinct().Count() != span) return null;
                groups.Add(g);
            }
            return groups.SelectMany(p => p.Distinct()).Distinct().Count() == groups.Count * span ? groups : null;
        }

        // Unions vertices at equal world positions
        private static List<int[]> Islands(int[] indices, Vector3[] vertices)
        {
            // Welds vertices whose positions round to the same 0.0001 grid cell (Quantize of v*10)
            // by pointing them at the first such vertex.
            int[] slot = indices.Distinct().ToArray();
            int[] parent = new int[vertices.Length];
            int Root(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            Dictionary<Vector3Int, int> seen = new Dictionary<Vector3Int, int>();
            foreach (int i in slot)
            {
                Vector3Int c = Quantize(vertices[i] * 10f);
                int first;
                if (!seen.TryGetValue(c, out first)) seen[c] = first = i;
                parent[i] = first;
            }
            // Union-find over each triangle's three vertices; Root halves paths as it climbs.
            for (int t = 0; t < indices.Length; t += 3)
            {
                int r = Root(indices[t]);
                parent[Root(indices[t + 1])] = r;
                parent[Root(indices[t + 2])] = r;
            }
            // Groups whole triangles by the root of their first vertex, so each connected, welded
            // piece becomes one index array.
            Dictionary<int, List<int>> groups = new Dictionary<int, List<int>>();
            for (int t = 0; t < indices.Length; t += 3)
            {
                int r = Root(indices[t]);
                List<int> list;
                if (!groups.TryGetValue(r, out list)) groups[r] = list = new List<int>();
                list.Add(indices[t]);
                list.Add(indices[t + 1]);
                list.Add(indices[t + 2]);
            }
            return groups.Values.Select(g => g.ToArray()).ToList();
        }

        private static AuthoredGrain.Layout Build(Mesh src, int prefab, int woodSlots, Matrix4x4 toPiece)
        {
            // A near-singular transform would flatten the part and break the axis and face math
            // below.
            if (Mathf.Abs(toPiece.determinant) < 1e-5f) return null;
            Vector3[] positions, normals;
            int[][] readback = null;
            if (src.isReadable)
            {
                positions = src.vertices;
                normals = src.normals;
            }
            else if (!SteepMeshRead.TryRead(src, woodSlots, out positions, out normals, out readback)) return null;
            if (normals.Length != positions.Length) return null;
            // Positions in the piece root's space, used for all axis, extent and face tests; the
            // output mesh keeps the original positions.
            Vector3[] piece = positions.Select(toPiece.MultiplyPoint3x4).ToArray();
            List<int[]> groups = new List<int[]>();
            for (int i = 0; i < src.subMeshCount; i++)
            {
                if ((woodSlots & (1 << i)) == 0) continue;
                int[] t = readback == null ? src.GetTriangles(i) : readback[i];
                // Readback supplies indices only for wood submeshes, which are the only ones read
                // here.
                if (t.Length < 6 || t.Length % 3 != 0 || t.Length > 4500) return null;
                // Fences use fixed-size slices, while fence gates and stakes always use welding.
                // Other pieces try slices first and fall back to Islands when Parts returns null.
                List<int[]> sub = prefab == Fence ? Parts(t, 52, 192) :
                    prefab == FenceGate || prefab == Stake ? null : Parts(t, 66, 132);
                groups.AddRange(sub ?? Islands(t, piece));
            }
            if (groups.Count == 0 || groups.Count > 36) return null;
            // Ordering by lowest vertex index makes part order, and so track assignment, the same
            // on every build.
            groups = groups.OrderBy(p => p.Min()).ToList();
            List<Vector3> vs = new List<Vector3>();
            List<Vector3> ns = new List<Vector3>();
            List<Vector2> st = new List<Vector2>();
            // Four submesh tracks; parts are spread over them in turn.
            List<int>[] tracks = Enumerable.Range(0, 4).Select(_ => new List<int>()).ToArray();

            for (int g = 0; g < groups.Count; g++)
            {
                int[] tris = groups[g];
                int[] island = tris.Distinct().ToArray();
                Vector3 min = island.Select(i => piece[i]).Aggregate(Vector3.Min);
                Vector3 max = island.Select(i => piece[i]).Aggregate(Vector3.Max);
                Vector3 extent = max - min;
                Vector3 center = (min + max) * .5f;
                // Floors take their grain along forward. Other parts start from their longest
                // bounding-box axis, which the power iteration refines.
                Vector3 along = IsFloor(prefab) ? Vector3.forward :
                    extent.x >= extent.y && extent.x >= extent.z ? Vector3.right :
                    extent.y >= extent.z ? Vector3.up : Vector3.forward;
                // Power iteration along the boards of each part
                if (!IsFloor(prefab) && island.Length >= 10)
                    for (int pass = 0; pass < 10; pass++)
                    {
                        Vector3 next = Vector3.zero;
                        foreach (int i in island)
                        {
                            Vector3 local = piece[i] - center;
                            next += local * Vector3.Dot(local, along);
                        }
                        // An island symmetric around its center along the current axis gives a
                        // zero vector; the last direction is then kept.
                        if (next.sqrMagnitude < 1e-9f) break;
                        along = next.normalized;
                    }
                // Points a strongly negative axis the other way, so parts lying the same way agree
                // in direction.
                if (along.y < -.7f || along.x < -.7f || along.z < -.7f) along = -along;
                // Parts 0 to 5 go to tracks 0, 1, 2, 3, 0, 1.
                List<int> track = tracks[g & 3];
                for (int t = 0; t < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    Vector3 face = Vector3.Cross(piece[b] - piece[a], piece[c] - piece[a]).normalized;
                    // Skips degenerate triangles, whose normalized cross product is zero, and
                    // faces nearly facing along the grain. On floors it also skips any face that
                    // isn't close to horizontal.
                    if (face.sqrMagnitude < .5f || Mathf.Abs(Vector3.Dot(face, along)) > .88f ||
                        IsFloor(prefab) && Mathf.Abs(face.y) < .94f) continue;
                    Vector3 alongFace = Vector3.ProjectOnPlane(along, face).normalized;
                    Vector3 across = Vector3.Cross(face, alongFace).normalized;
                    float[] u = island.Select(i => Vector3.Dot(piece[i] - center, alongFace)).ToArray();
                    float[] v = island.Select(i => Vector3.Dot(piece[i] - center, across)).ToArray();
                    // The part's range across the grain and along it.
                    float acrossMin = v.Min(), acrossLength = v.Max() - acrossMin, alongMin = u.Min(), alongLength = u.Max() - alongMin;
                    // Parts thinner than 0.025 across or shorter than 0.06 along get no overlay.
                    if (acrossLength < .025f || alongLength < .06f) continue;
                    foreach (int i in new[] { a, b, c })
                    {
                        // Each kept triangle gets three new vertices, so the overlay mesh shares
                        // none.
                        track.Add(vs.Count);
                        vs.Add(positions[i]);
                        ns.Add(normals[i]);
                        Vector3 o = piece[i] - center;
                        // x runs 0..1 across the part and y 0..1 along it. For an across range of
                        // -0.05..0.05, a vertex at 0 gets x = 0.05 / 0.1 = 0.5.
                        st.Add(new Vector2((Vector3.Dot(o, across) - acrossMin) / acrossLength, (Vector3.Dot(o, alongFace) - alongMin) / alongLength));
                    }
                }
            }
            if (vs.Count == 0 || vs.Count > 11000) return null;
            // Only non-empty tracks become submeshes; Pattern records which track each submesh
            // came from.
            int[] slots = Enumerable.Range(0, 4).Where(i => tracks[i].Count > 0).ToArray();
            Mesh m = new Mesh { name = src.name + " (Pitchit starter wood)" };
            m.vertices = vs.ToArray();
            m.normals = ns.ToArray();
            m.subMeshCount = slots.Length;
            for (int s = 0; s < slots.Length; s++) m.SetTriangles(tracks[slots[s]], s, false);
            // Source bounds cover every overlay vertex, since the overlay reuses a subset of the
            // source positions.
            m.bounds = src.bounds;
            return new AuthoredGrain.Layout
            {
                Mesh = m,
                Pattern = slots,
                Overlay = st.ToArray(),
                PieceMatrix = toPiece,
                HorizontalFloor = IsFloor(prefab),
                SurfaceSlots = woodSlots,
                MovesWithLeaf = Moving.Contains(prefab)
            };
        }

        internal static void Dispose()
        {
            // Skips null entries cached for failed builds.
            foreach (AuthoredGrain.Layout layout in Layouts.Values) layout?.Destroy();
            Layouts.Clear();
        }

        private static readonly Dictionary<Tuple<Mesh, int, int, Vector3Int, Vector3Int, Vector3Int>, AuthoredGrain.Layout>
            Layouts = new Dictionary<Tuple<Mesh, int, int, Vector3Int, Vector3Int, Vector3Int>, AuthoredGrain.Layout>();
    }
}
