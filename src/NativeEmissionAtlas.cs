/*
 * Bake takes a UV and a projected mask coordinate for each vertex, plus a triangle index list, and
 * returns a 384×384 grayscale texture, or null.
 */
namespace Pitchit;

using UnityEngine;

/// <summary>
/// Bakes a 384 px emission atlas by rasterising each triangle in UV space and sampling the authored
/// mask at the triangle's projected position; where triangles overlap, the larger projected area wins.
/// </summary>
internal static class NativeEmissionAtlas {
  private const int Size = 384;
  internal static Texture2D Bake(Vector2[] uv, Vector2[] projected, int[] indices, Texture2D authored, string name) {
    // Also returns null if any triangle spans more than 1.5 UV units or reaches beyond ±8, or if
    // coverage is too small. Indices are read in triples.
    if (uv.Length != projected.Length || indices.Length == 0 || !authored) return null;
    var coverage = new byte[Size * Size];
    var area = new float[coverage.Length];
    int covered = 0; byte max = 0;
    for (int t = 0; t < indices.Length; t += 3) {
      int ia = indices[t], ib = indices[t + 1], ic = indices[t + 2];
      var a = uv[ia]; var b = uv[ib]; var c = uv[ic];
      var ra = projected[ia]; var rb = projected[ib]; var rc = projected[ic];
      float det = Cross(b - a, c - a);
      float projectedDet = Mathf.Abs(Cross(rb - ra, rc - ra));
      // det is twice the signed UV area and projectedDet twice the projected area; degenerate
      // triangles are skipped.
      if (Mathf.Abs(det) < 1e-7f || projectedDet < 1e-6f) continue;
      float minU = Mathf.Min(a.x, Mathf.Min(b.x, c.x)); float maxU = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
      float minV = Mathf.Min(a.y, Mathf.Min(b.y, c.y)); float maxV = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
      if (maxU - minU > 1.5f || maxV - minV > 1.5f || Mathf.Max(Mathf.Max(Mathf.Abs(minU), Mathf.Abs(maxU)), Mathf.Max(Mathf.Abs(minV), Mathf.Abs(maxV))) > 8f)
        return null;
      // Folds every integer UV tile the bounding box touches onto the same 384-pixel grid,
      // matching Repeat wrapping. For example, U from 1.2 to 1.4 falls in tile 1 and covers pixels
      // 76..153.
      for (int oy = Mathf.FloorToInt(minV); oy <= Mathf.FloorToInt(maxV); oy++) {
        for (int ox = Mathf.FloorToInt(minU); ox <= Mathf.FloorToInt(maxU); ox++) {
          int x0 = Mathf.Clamp(Mathf.FloorToInt((minU - ox) * Size), 0, Size - 1);
          int x1 = Mathf.Clamp(Mathf.FloorToInt((maxU - ox) * Size), 0, Size - 1);
          int y0 = Mathf.Clamp(Mathf.FloorToInt((minV - oy) * Size), 0, Size - 1);
          int y1 = Mathf.Clamp(Mathf.FloorToInt((maxV - oy) * Size), 0, Size - 1);
          for (int py = y0; py <= y1; py++) for (int px = x0; px <= x1; px++) {
            Vector2 u = new(ox + (px + .5f) / Size, oy + (py + .5f) / Size);
            Vector2 p = u - a;
            float alpha = Cross(p, c - a) / det;
            float beta = Cross(b - a, p) / det;
            float gamma = 1f - alpha - beta;
            // The small negative tolerance keeps texels on shared edges.
            if (Mathf.Min(gamma, Mathf.Min(alpha, beta)) < -.002f) continue;
            int atlasIndex = py * Size + px;
            // area holds the projected area of the triangle that last wrote this texel. Only a
            // strictly larger area overwrites it, and covered counts first writes.
            if (area[atlasIndex] >= projectedDet) continue;
            if (area[atlasIndex] == 0f) covered++;
            area[atlasIndex] = projectedDet;
            Vector2 scene = ra * gamma + rb * alpha + rc * beta;
            // Samples the mask's red channel at the interpolated projected coordinate, clamped to
            // 0..1.
            byte value = (byte)Mathf.RoundToInt(authored.GetPixelBilinear(Mathf.Clamp01(scene.x), Mathf.Clamp01(scene.y)).r * 255f);
            coverage[atlasIndex] = value;
            if (value > max) max = value;
          }
        }
      }
    }
    if (covered < 64 || max < 16) return null;
    var pixels = new Color32[coverage.Length];
    for (int i = 0; i < pixels.Length; i++) { var c = coverage[i]; pixels[i] = new(c, c, c, 255); }
    var texture = new Texture2D(Size, Size, TextureFormat.RGB24, true, true) {
      name = name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4
    };
    // Frees the CPU copy after uploading the mipmaps.
    texture.SetPixels32(pixels); texture.Apply(true, true);
    return texture;
  }
  private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
}
