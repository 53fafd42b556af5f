/*
 * Rebuilds a wall mesh so that each board's z-facing triangles become their own submesh with
 * board-local texture coordinates, and all other triangles go into one frame submesh at the end.
 * Build first checks that the mesh is laid out as fixed blocks of 66 vertices and 44 triangles. It
 * measures each board in the matrix's space and returns null on any mismatch. It then orders the
 * accepted boards, duplicates their vertices onto the end of every vertex stream, and picks a
 * pattern index for each submesh.
 */
namespace Pitchit;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Splits authored wall board groups into independently grainable board submeshes.</summary>
internal static class WallLayout
{
  /// <summary>
  /// Prefab hashes that the prefab argument is compared against in Handles.
  /// </summary>
  private static readonly int Full = "woodwall".GetStableHashCode();
  private static readonly int Half = "wood_wall_half".GetStableHashCode();

  internal static bool Handles(int p) => p == Full || p == Half;

  internal static AuthoredGrain.Layout Build(Mesh mesh, Matrix4x4 matrix, int prefab)
  {
    // Positions are measured after the matrix transform, but the new mesh keeps the untransformed
    // vertices.
    var xyz = mesh.vertices.Select(matrix.MultiplyPoint3x4).ToArray();
    var uv = mesh.uv;
    var tris = mesh.GetTriangles(0);
    // For example, 396 vertices give 6 boards, which then need exactly 792 triangle indices.
    var boards = xyz.Length / 66;
    if (!Handles(prefab) || xyz.Length != uv.Length || boards < 1 || boards > 10 ||
        xyz.Length % 66 != 0 || tris.Length != boards * 132) return null;
    var groups = Enumerable.Range(0, boards).Select(_ => new List<int>(132)).ToArray();
    for (var i = 0; i < tris.Length; i += 3)
    {
      var board = tris[i] / 66;
      // Any triangle that spans two 66-vertex blocks rejects the whole mesh.
      if (tris[i + 1] / 66 != board || tris[i + 2] / 66 != board) return null;
      groups[board].Add(tris[i]); groups[board].Add(tris[i + 1]); groups[board].Add(tris[i + 2]);
    }
    var frame = new List<int>();
    var planks = new List<Board>();
    foreach (var boardTris in groups)
    {
      // Each block must use all 66 of its vertices.
      if (boardTris.Count != 6 * 22 || boardTris.Distinct().Count() != 66) return null;
      var min = boardTris.Select(i => xyz[i]).Aggregate(Vector3.Min);
      var max = boardTris.Select(i => xyz[i]).Aggregate(Vector3.Max);
      var size = max - min;
      if (size.x < 0.07f || size.y < 0.07f || size.z < 0.025f || size.z > 0.48f) return null;
      // A board 0.2 wide and 2.0 tall is upright because 2.0 exceeds 0.27. Boards that fall
      // between the two ratios are rejected.
      var upright = size.y > size.x * 1.35f;
      var horizontal = size.x > size.y * 1.45f;
      if (!upright && !horizontal) return null;
      var faces = new List<int>();
      var frameFaces = new List<int>();
      var front = false;
      var back = false;
      for (var i = 0; i < boardTris.Count; i += 3)
      {
        var a = boardTris[i];
        var b = boardTris[i + 1];
        var c = boardTris[i + 2];
        var normal = Vector3.Cross(xyz[b] - xyz[a], xyz[c] - xyz[a]).normalized;
        // Triangles that face along z become the board's own submesh, and all others go to the
        // shared frame.
        var facesZ = Mathf.Abs(normal.z) > 0.95f;
        (facesZ ? faces : frameFaces).Add(a);
        (facesZ ? faces : frameFaces).Add(b);
        (facesZ ? faces : frameFaces).Add(c);
        front |= normal.z > 0.95f;
        back |= normal.z < -0.95f;
      }
      // Both +z and -z faces must be present.
      if (!front || !back) return null;
      frame.AddRange(frameFaces);
      planks.Add(new Board { Faces = faces.ToArray(), Upright = upright, Min = min,
        Size = size, X = (min.x + max.x) * .5f, Y = (min.y + max.y) * .5f });
    }
    if (planks.Count(b => b.Upright) != 4) return null;
    // Upright boards come first, ordered left to right by X, then horizontal boards ordered bottom
    // to top by Y.
    var ordered = planks.OrderByDescending(b => b.Upright).ThenBy(b => b.Upright ? b.X : b.Y).ToArray();
    var submeshes = new List<int[]>();
    var remap = new List<int>();
    var overlay = uv.ToList();
    foreach (var board in ordered)
    {
      var local = new Dictionary<int, int>();
      var localTris = new int[board.Faces.Length];
      for (var i = 0; i < localTris.Length; i++)
      {
        var source = board.Faces[i];
        if (!local.TryGetValue(source, out var index))
        {
          // Copies are numbered after all original vertices, in first-use order, and remap records
          // their sources.
          index = xyz.Length + remap.Count;
          local.Add(source, index);
          remap.Add(source);
          var p = xyz[source] - board.Min;
          var s = board.Size;
          // UVs run from 0 to 1 across the board's box, with the axes swapped for horizontal
          // boards. A vertex at the box centre gets (0.5, 0.5).
          overlay.Add(board.Upright ? new Vector2(p.x / s.x, p.y / s.y) : new Vector2(p.y / s.y, p.x / s.x));
        }
        localTris[i] = index;
      }
      submeshes.Add(localTris);
    }
    if (frame.Count > 0) submeshes.Add(frame.ToArray());
    var sm = new Mesh { name = mesh.name + " (Pitchit authored Wayfinder wall)",
      indexFormat = mesh.indexFormat };
    // Extends a stream with the remapped copies. An empty stream stays empty.
    T[] Append<T>(T[] original) => original.Length == 0 ? original : original.Concat(remap.Select(i => original[i])).ToArray();
    sm.vertices = Append(mesh.vertices);
    sm.normals = Append(mesh.normals);
    sm.tangents = Append(mesh.tangents);
    var colors = mesh.colors32;
    // Colors and extra UV channels are copied only when they have one entry per vertex.
    if (colors.Length == xyz.Length) sm.colors32 = Append(colors);
    sm.uv = Append(uv);
    for (var u = 1; u < 8; u++)
    {
      var data = new List<Vector4>();
      mesh.GetUVs(u, data);
      if (data.Count == xyz.Length)
      {
        var copied = Append(data.ToArray());
        sm.SetUVs(u, copied.ToList());
      }
    }
    sm.subMeshCount = submeshes.Count;
    var pattern = new int[submeshes.Count];
    for (var s = 0; s < submeshes.Count; s++)
    {
      sm.SetTriangles(submeshes[s], s, false);
      // With four upright and two horizontal boards the pattern is 0,1,2,3,0,1, and the frame gets
      // -1.
      pattern[s] = s < ordered.Length ? s % 4 : -1;
    }
    sm.bounds = mesh.bounds;
    return new AuthoredGrain.Layout { Mesh = sm, Pattern = pattern, Overlay = overlay.ToArray() };
  }

  /// <summary>
  /// Holds a board's extents and the indices of its z-facing triangles.
  /// </summary>
  private struct Board
  {
    internal int[] Faces;
    internal bool Upright;
    internal Vector3 Min;
    internal Vector3 Size;
    internal float X;
    internal float Y;
  }
}
