/*
 * Derives per-band grayscale masks from a material's main texture and binds them as its emission
 * map. Analyze reads the texture back once through a temporary render texture. It finds narrow
 * dark line-shaped dips in luminance in four orientations and gives each detected pixel a
 * strength, a direction and one of Variety bands, cached per texture in Cache. Bind then has
 * Select paint the requested band into an upscaled mask of soft line strokes, lazily and once per
 * band. Index turns a world position into a band number for Bind, and Dispose destroys the
 * generated masks and empties the cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pitchit {
internal static class GrainMask {
  /// <summary>
  /// Band count; Index and the group hash mask with Variety - 1, so it must stay a power of two.
  /// </summary>
  internal const int Variety = 4;
  private static readonly int Map = Shader.PropertyToID("_EmissionMap");
  /// <summary>
  /// Keyed by source texture. A null value records a texture that was too small, had too few dips
  /// or threw, so it is not analyzed again.
  /// </summary>
  private static readonly Dictionary<Texture, Atlas> Cache = new Dictionary<Texture, Atlas>();
  /// <summary>
  /// Analysis result at the readback size W x H, one entry per pixel in row-major order: Candidate
  /// 0 means no groove, Group holds the band, Direction the orientation 0..3, and Masks fills in
  /// lazily per band.
  /// </summary>
  private sealed class Atlas {
    internal int W, H;
    internal byte[] Candidate, Group, Direction;
    /// <summary>
    /// Sum of the normalized first-pass strengths over all pixels, which Select uses to scale each
    /// band's brightness.
    /// </summary>
    internal long PreviousPower;
    internal readonly Texture2D[] Masks = new Texture2D[Variety];
  }
  /// <summary>
  /// Scrambles a 32-bit value with alternating xor-shift and multiply steps so nearby inputs give
  /// unrelated outputs; overflow wraps inside unchecked.
  /// </summary>
  private static uint Mix(uint value) {
    unchecked {
      value ^= value >> 16; value *= 0x7feb352d;
      value ^= value >> 15; value *= 0x846ca68b;
      return value ^ (value >> 16);
    }
  }
  /// <summary>
  /// Quantizes the position to a 0.05-unit grid, hashes each axis with its own offset and keeps the
  /// low two bits. For example p.x = 1.02 rounds to x = 20, and all points in one grid cell get the
  /// same band 0..3.
  /// </summary>
  internal static int Index(Vector3 p) {
    int x = Mathf.RoundToInt(p.x * 20f);
    uint y = unchecked((uint)Mathf.RoundToInt(p.y * 20f));
    uint z = unchecked((uint)Mathf.RoundToInt(p.z * 20f));
    return (int)(Mix(unchecked((uint)x) ^ Mix(unchecked(y + 0x9e3779b9u)) ^
      Mix(unchecked(z + 0x85ebca6bu))) & (Variety - 1));
  }
  /// <summary>
  /// Returns false and leaves the material unchanged when it has no emission map slot, no main
  /// texture or no usable atlas; index must lie in 0..Variety-1 because it indexes Masks directly.
  /// </summary>
  internal static bool Bind(Material material, int index) {
    if (!material.HasProperty(Map) || !material.mainTexture) return false;
    Texture source = material.mainTexture;
    Atlas atlas;
    if (!Cache.TryGetValue(source, out atlas)) {
      // On failure the warning is logged and atlas stays null, and that null is still cached
      // below.
      try { atlas = Analyze(source); }
      catch (Exception e) { Plugin.Warn("Wayfinder grain readback disabled for " +
        source.name + ": " + e.GetType().Name); }
      Cache.Add(source, atlas);
    }
    if (atlas == null) return false;
    Texture2D mask = atlas.Masks[index];
    if (!mask) mask = atlas.Masks[index] = Select(source, atlas, index);
    material.SetTexture(Map, mask);
    // Copying the main texture's tiling and offset keeps the mask aligned with the texture it was
    // derived from.
    material.SetTextureScale("_EmissionMap", material.mainTextureScale);
    material.SetTextureOffset("_EmissionMap", material.mainTextureOffset);
    return true;
  }
  /// <summary>
  /// Renders one band as an upscaled grayscale mask: each candidate pixel of that band becomes a
  /// short soft stroke along its direction.
  /// </summary>
  private static Texture2D Select(Texture source, Atlas atlas, int index) {
    const int crispness = 4;
    int baseWidth = atlas.W, baseHeight = atlas.H;
    // Upscale factor of 1 to 4 that keeps the mask near 512 pixels on its longer side; a 256x256
    // atlas gives 512/256 = 2, a 100x100 atlas gives 5, capped to 4.
    int scale = Math.Max(1, Math.Min(crispness, 512 / Math.Max(baseWidth, baseHeight)));
    int width = baseWidth * scale, height = baseHeight * scale;
    byte[] alpha = new byte[width * height];
    float enclosedPower = 0;
    for (int i = 0; i < atlas.Candidate.Length; i++)
      if (atlas.Group[i] == index) enclosedPower += atlas.Candidate[i];
    // Gain is the first-pass total over this band's candidate total, times 1.31, clamped to
    // 0.84..2.85; for example 40000 over 20000 gives 2.62.
    float power = Mathf.Clamp(atlas.PreviousPower / Mathf.Max(1f, enclosedPower) * 1.31f, 0.84f, 2.85f);
    for (int i = 0; i < atlas.Candidate.Length; i++) {
      byte strength = atlas.Candidate[i];
      if (strength == 0 || atlas.Group[i] != index) continue;
      int x = i % baseWidth, y = i / baseWidth, direction = atlas.Direction[i];
      // (along, across) is the stroke's unit vector in atlas pixels, matching Analyze's
      // orientations: 0 runs along y, 1 along x, 2 along (-1, 1), 3 along (1, 1). stepX and stepY
      // give the same direction in whole pixels.
      float along = direction == 0 ? 0f : direction == 1 ? 1f :
        direction == 2 ? -Mathf.Sqrt(0.5f) : Mathf.Sqrt(0.5f);
      float across = direction == 0 ? 1f : direction == 1 ? 0f : Mathf.Sqrt(0.5f);
      int stepX = direction == 0 ? 0 : direction == 2 ? -1 : 1;
      int stepY = direction == 1 ? 0 : 1;
      // Returns the stroke's half-length on one side: 1.14 if the next pixel that way is a
      // candidate of the same band and direction, 1.53 if only the one two steps away is, else
      // 0.96. Neighbouring strokes thus overlap into continuous lines; samples within one pixel of
      // the atlas edge end the search.
      float Run(int sign) {
        for (int step = 1; step <= 2; step++) {
          int sampleX = x + sign * stepX * step, sampleY = y + sign * stepY * step;
          if (sampleX < 1 || sampleX >= baseWidth - 1 || sampleY < 1 || sampleY >= baseHeight - 1) break;
          int sample = sampleY * baseWidth + sampleX;
          if (atlas.Candidate[sample] > 0 && atlas.Group[sample] == index && atlas.Direction[sample] == direction)
            return step == 1 ? 1.14f : 1.53f;
        }
        return 0.96f;
      }
      float negativeRun = Run(-1), positiveRun = Run(1);
      // Strength 100 at power 2 gives 212. Half-width grows from 0.53 to 0.625 atlas pixels as
      // strength reaches 145.
      float lineAlpha = Mathf.Min(255f, strength * power * 1.06f);
      float halfWidth = 0.53f + 0.095f * Mathf.Clamp01(strength / 145f);
      // The search box spans 2.1 atlas pixels around the stroke center, in mask pixels, enough for
      // the longest half-length 1.53.
      int radius = (int)Mathf.Ceil(2.1f * scale);
      int centerX = x * scale + scale / 2, centerY = y * scale + scale / 2;
      for (int targetY = Math.Max(0, centerY - radius); targetY <= Math.Min(height - 1, centerY + radius); targetY++)
        for (int targetX = Math.Max(0, centerX - radius); targetX <= Math.Min(width - 1, centerX + radius); targetX++) {
          // dx and dy measure from the atlas pixel's center in atlas-pixel units and are then
          // rotated into the stroke's own axes.
          float dx = (targetX + 0.5f) / scale - (x + 0.5f);
          float dy = (targetY + 0.5f) / scale - (y + 0.5f);
          float parallel = dx * along + dy * across;
          float perpendicular = dx * across - dy * along;
          float extent = parallel < 0 ? negativeRun : positiveRun;
          float inside = Mathf.Abs(parallel) / extent;
          float side = Mathf.Abs(perpendicular) / halfWidth;
          if (inside >= 1f || side >= 1f) continue;
          // Coverage is full within 29% of the half-width and 31% of the half-length, then falls
          // smoothly to zero at the stroke edge.
          float coverage = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.29f, 1f, side))) *
            (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.31f, 1f, inside)));
          int target = targetY * width + targetX;
          byte result = (byte)Mathf.RoundToInt(lineAlpha * coverage);
          // Taking the maximum instead of summing keeps overlapping strokes at the brightest
          // single stroke.
          if (result > alpha[target]) alpha[target] = result;
        }
    }
    Color32[] paint = new Color32[alpha.Length];
    for (int i = 0; i < paint.Length; i++) {
      byte value = alpha[i];
      paint[i] = new Color32(value, value, value, 255);
    }
    // Linear texture with mipmaps; Apply(true, false) below builds the mip chain and keeps pixels
    // readable, and wrap modes follow the source so tiling matches.
    Texture2D mask = new Texture2D(width, height, TextureFormat.RGBA32, true, true) {
      name = "Pitchit Wayfinder native grain: " + source.name + " [band " + index + "]",
      filterMode = FilterMode.Trilinear,
      anisoLevel = 2,
      wrapModeU = source.wrapModeU,
      wrapModeV = source.wrapModeV
    };
    mask.SetPixels32(paint);
    mask.Apply(true, false);
    return mask;
  }
  /// <summary>
  /// Returns null for textures under 32 pixels on a side or with too few dips. A first pass scores
  /// strong, well-supported troughs and sums them into PreviousPower. A second pass skips pixels
  /// that are strong or beside strong ones and records fainter grooves as candidates with a
  /// direction and band.
  /// </summary>
  private static Atlas Analyze(Texture source) {
    int width = Math.Min(512, source.width), height = Math.Min(512, source.height);
    if (width < 32 || height < 32) return null;
    // The active render target is restored in the finally block, which also releases the temporary
    // and destroys the readback texture when an exception escapes.
    RenderTexture oldTarget = RenderTexture.active;
    var temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
      RenderTextureReadWrite.Linear);
    var readable = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
    try {
      // Blitting converts the format and scales to at most 512x512 so ReadPixels can read it back
      // from the active target.
      Graphics.Blit(source, temporary);
      RenderTexture.active = temporary;
      readable.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
      readable.Apply(false, false);
      var color = readable.GetPixels32();
      var luma = new float[color.Length];
      for (int p = 0; p < color.Length; p++)
        luma[p] = (0.2126f * color[p].r + 0.7152f * color[p].g +
          0.0722f * color[p].b) / 255f;
      var residual = new float[luma.Length];
      var positive = new List<float>();
      // Trough compares pixels acrossStep away; with a 512 minimum side this is 3, and never below
      // 2.
      int acrossStep = Math.Max(2, Math.Min(width, height) / 160);
      // Scores a dip at i across the normal: center luma 0.025..0.84, alpha at least 230, sides
      // within 0.082, depth below the darker side in (0.004, 0.095]. It is dropped when luma two
      // pixels further out exceeds center by over 2.8 times depth plus 0.022; with center 0.5 and
      // sides 0.53 and 0.54, depth 0.03 allows up to 0.606.
      float Trough(int i, int normal) {
        float left = luma[i - acrossStep * normal], right = luma[i + acrossStep * normal], center = luma[i];
        if (center < 0.025f || center > 0.84f || color[i].a < 230 ||
            Mathf.Abs(left - right) > 0.082f) return 0f;
        float baseline = Mathf.Min(left, right);
        float result = baseline - center;
        if (result <= 0.004f || result > 0.095f) return 0f;
        float recovered = (luma[i - (acrossStep + 2) * normal] +
          luma[i + (acrossStep + 2) * normal]) * 0.5f;
        return recovered - center > 2.8f * result + 0.022f ? 0f : result;
      }
      // Like Trough but for dips one pixel wide, depth between 0.0023 and 0.035, and luma three
      // pixels out at most 0.065 above center.
      float Shallow(int point, int normal) {
        float center = luma[point], left = luma[point - normal], right = luma[point + normal];
        if (center < 0.03f || center > 0.83f || color[point].a < 230 ||
            Mathf.Abs(left - right) > 0.05f) return 0f;
        float result = Mathf.Min(left, right) - center;
        float recovered = (luma[point - 3 * normal] + luma[point + 3 * normal]) * 0.5f - center;
        return result > 0.0023f && result < 0.035f && recovered < 0.065f ? result : 0f;
      }
      float SoftTrough(int point, int normal) => Mathf.Max(Shallow(point, normal), 0.76f * Trough(point, normal));
      int alongStep = Math.Max(2, Math.Min(width, height) / 210);
      // Equals the farthest first-pass read: 3 * alongStep along the line, 1 for shifted samples,
      // acrossStep + 2 inside Trough; at 512 it is 3 + 6 + 3 = 12. The second pass reads at most
      // acrossStep + 8 away, also covered since alongStep is at least 2.
      int border = acrossStep + 3 * alongStep + 3;
      // Orientations as index offsets: entry k of across steps across the groove and entry k of
      // along steps down it, for vertical, horizontal and both diagonal grooves.
      int[] across = { 1, width, width + 1, width - 1 };
      int[] along = { width, 1, width - 1, width + 1 };
      for (int y = border; y < height - border; y++)
        for (int x = border; x < width - border; x++) {
          int point = y * width + x;
          float best = 0;
          for (int orientation = 0; orientation < across.Length; orientation++) {
            int normal = across[orientation], parallel = along[orientation];
            int spanStep = alongStep * parallel;
            float local = Trough(point, normal);
            if (local == 0) continue;
            int supported = 0;
            float sum = 0, negative = 0, positiveSum = 0;
            // Seven samples spaced alongStep along the groove; a sample shifted one pixel across
            // still counts at 0.78 weight, so slightly bent grooves are kept.
            for (int span = -3; span <= 3; span++) {
              int sample = point + span * spanStep;
              float crossing = Mathf.Max(Trough(sample, normal),
                0.78f * Mathf.Max(Trough(sample - normal, normal), Trough(sample + normal, normal)));
              if (crossing < 0.004f) continue;
              supported++; sum += crossing;
              if (span < 0) negative += crossing;
              else if (span > 0) positiveSum += crossing;
            }
            // At least five of seven samples must respond, with support on both sides of the
            // center.
            if (supported < 5 || negative < 0.01f || positiveSum < 0.01f) continue;
            float signal = Mathf.Min(local, sum / 7f);
            if (signal > best) best = signal;
          }
          if (best > 0.005f) { residual[point] = best; positive.Add(best); }
        }
      // Under 0.5% responding pixels, for example fewer than 1311 of 262144 at 512x512, leaves the
      // texture without an atlas.
      if (positive.Count < luma.Length * 0.005f) return null;
      positive.Sort();
      // floor leaves about 11% of all pixels at or above it, or is the smallest response when
      // fewer respond; top is the 98th percentile and stays at least 0.006 above floor so the
      // division below is never by zero.
      float floor = Mathf.Max(0.006f, positive[Math.Max(0, positive.Count - (int)(luma.Length * 0.11f))]);
      float top = Mathf.Max(floor + 0.006f, positive[(int)((positive.Count - 1) * 0.98f)]);
      var candidate = new byte[luma.Length]; var group = new byte[luma.Length]; var direction = new byte[luma.Length];
      var power = new byte[luma.Length];
      long previousPower = 0;
      for (int i = 0; i < luma.Length; i++) {
        // Maps residual linearly from floor..top onto 0..255, clamped; pixels with no response
        // become 0.
        byte value = (byte)Mathf.RoundToInt(Mathf.Clamp01((residual[i] - floor) / (top - floor)) * 255f);
        power[i] = value; previousPower += value;
      }
      int pixelsPerGroove = Math.Max(12, Math.Min(width, height) / 5);
      for (int y = border; y < height - border; y++)
        for (int x = border; x < width - border; x++) {
          int point = y * width + x;
          // Pixels already strong in the first pass, or next to a very strong one, are skipped so
          // this pass picks up only fainter grooves.
          if (power[point] >= 112 || power[point - 1] >= 172 || power[point + 1] >= 172 ||
              power[point - width] >= 172 || power[point + width] >= 172) continue;
          float best = 0; int bestDirection = 0;
          for (int i = 0; i < across.Length; i++) {
            int normal = across[i], spanStep = along[i];
            float local = SoftTrough(point, normal);
            if (local == 0) continue;
            int supported = 0, positiveSpans = 0; float sum = 0;
            // Ten samples one pixel apart along the groove, excluding the center; three on each
            // side must respond.
            for (int span = -5; span <= 5; span++) {
              if (span == 0) continue;
              int sample = point + span * spanStep;
              float crossing = Mathf.Max(SoftTrough(sample, normal),
                0.72f * Mathf.Max(SoftTrough(sample - normal, normal), SoftTrough(sample + normal, normal)));
              if (crossing < 0.0028f) continue;
              if (span < 0) supported++; else positiveSpans++;
              sum += crossing;
            }
            if (supported < 3 || positiveSpans < 3) continue;
            float signal = Mathf.Min(local, sum / 8f);
            if (signal > best) { best = signal; bestDirection = i; }
          }
          if (best < 0.00315f) continue;
          float bonded, transverse;
          switch (bestDirection) {
          // bonded is the coordinate across the groove and transverse the one along it, rotated 45
          // degrees for diagonals and offset by width.
          case 2: bonded = (x + y) * 0.7071f; transverse = (x - y) * 0.7071f + width; break;
          case 1: bonded = y; transverse = x; break;
          case 3: bonded = (x - y) * 0.7071f + width; transverse = (x + y) * 0.7071f; break;
          default: bonded = x; transverse = y; break;
          }
          float galleyCoordinate = bonded;
          float groovePosition = transverse;
          // Strips pixelsPerGroove wide across the groove are cut into lengths 1.5 times that
          // along it; each length and direction gets a hashed base band and consecutive strips add
          // one, so neighbouring strips differ.
          int galley = Mathf.FloorToInt(galleyCoordinate / pixelsPerGroove);
          int frame = Mathf.FloorToInt(groovePosition / (1.5f * pixelsPerGroove));
          group[point] = (byte)((Mix(unchecked((uint)(frame * unchecked((int)0x9e3779b9u) ^
            bestDirection * unchecked((int)0xc2b2ae35u)))) + galley) & (Variety - 1));
          direction[point] = (byte)bestDirection;
          // Maps best from 0.00315..0.0035 onto 22..37, then up to 225 at 0.0385; best = 0.01
          // gives 37 + 188 * 0.186, about 72.
          candidate[point] = (byte)Mathf.RoundToInt(best < 0.0035f
            ? Mathf.Lerp(22f, 37f, Mathf.InverseLerp(0.00315f, 0.0035f, best))
            : Mathf.Lerp(37f, 225f, Mathf.Clamp01((best - 0.0035f) / 0.035f)));
        }
      return new Atlas { W = width, H = height, Candidate = candidate, Group = group, Direction = direction,
        PreviousPower = previousPower };
    } finally {
      RenderTexture.active = oldTarget; RenderTexture.ReleaseTemporary(temporary);
      UnityEngine.Object.Destroy(readable);
    }
  }
  /// <summary>
  /// Destroys every generated mask and clears the cache, cached nulls included, so the next Bind
  /// analyzes textures again.
  /// </summary>
  internal static void Dispose() {
    foreach (var atlas in Cache.Values) if (atlas != null)
      foreach (var mask in atlas.Masks) if (mask) UnityEngine.Object.Destroy(mask);
    Cache.Clear();
  }
}
}
