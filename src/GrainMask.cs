/*
 * Turns a material's main texture into four alternative grayscale emission masks that light up
 * thin dark grooves in its surface. The first Bind for a texture reads it back and runs Analyze,
 * which finds groove pixels in two passes and tags each with a band from 0 to 3 and a direction.
 * The result, or null when analysis fails, stays in Cache. Select then builds each band's mask on
 * demand by painting a soft stroke for every tagged pixel, and Bind points the material's emission
 * map at it. Dispose destroys every built mask and empties the cache.
 */
namespace Pitchit;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Derives banded emission masks from the surface troughs found in a material's main texture.
/// Results are cached per source texture for the session; no source pixels are written back.
/// </summary>
internal static class GrainMask {
  /// <summary>
  /// Number of bands: Index yields 0..3 and Analyze masks group values with 3, so both stay below
  /// this.
  /// </summary>
  internal const int Variety = 4;
  private static readonly int Map = Shader.PropertyToID("_EmissionMap");
  /// <summary>
  /// Keyed by source texture. A null value records a texture whose analysis threw or found too
  /// little, so it is not analysed again until Dispose.
  /// </summary>
  private static readonly Dictionary<Texture, Atlas> Cache = new();
  /// <summary>
  /// Per-texture analysis at W×H, each side capped at 512. Candidate holds the stroke strength per
  /// pixel (0 means none), Group holds the band 0..3, and Direction holds the index into Analyze's
  /// four normal/tangent pairs. PreviousPower is the sum of the first-pass evidence bytes.
  /// </summary>
  private sealed class Atlas {
    internal int W, H;
    internal byte[] Candidate, Group, Direction;
    internal long PreviousPower;
    internal readonly Texture2D[] Masks = new Texture2D[Variety];
  }
  /// <summary>
  /// Integer bit mixer: xor-shifts and multiplies so that nearby inputs give unrelated outputs.
  /// </summary>
  private static uint Mix(uint value) {
    value ^= value >> 16; value *= 0x7feb352d;
    value ^= value >> 15; value *= 0x846ca68b;
    return value ^ (value >> 16);
  }
  /// <summary>
  /// Picks a band by rounding each coordinate to a 0.05 grid and hashing the three cells together,
  /// with &amp;3 giving 0..3. Positions in the same cell always share a band; for example x=1.01
  /// and x=1.02 both round to cell 20.
  /// </summary>
  internal static int Index(Vector3 p) {
    int x = Mathf.RoundToInt(p.x * 20f), y = Mathf.RoundToInt(p.y * 20f), z = Mathf.RoundToInt(p.z * 20f);
    return (int)(Mix((uint)x ^ Mix((uint)y + 0x9e3779b9u) ^ Mix((uint)z + 0x85ebca6bu)) & 3u);
  }
  /// <summary>
  /// Returns false and leaves the material untouched when it has no emission map slot or no main
  /// texture, or when the texture yielded no atlas. index must be 0..Variety-1, or the Masks lookup
  /// throws.
  /// </summary>
  internal static bool Bind(Material material, int index) {
    if (!material.HasProperty(Map) || !material.mainTexture) return false;
    var source = material.mainTexture;
    if (!Cache.TryGetValue(source, out var atlas)) {
      // A throw during readback is logged, and the null atlas is still cached below, so a failing
      // texture is not retried on every call.
      try { atlas = Analyze(source); }
      catch (Exception e) { Plugin.Warn("Wayfinder grain readback disabled for " + source.name + ": " + e.GetType().Name); }
      Cache.Add(source, atlas);
    }
    if (atlas == null) return false;
    var mask = atlas.Masks[index];
    // Built on the first request for each band, then reused by every material that shares this
    // source.
    if (!mask) mask = atlas.Masks[index] = Select(source, atlas, index);
    material.SetTexture(Map, mask);
    // Copies the main texture's tiling so the mask, derived from that same texture, lines up with
    // the grain it was found in.
    material.SetTextureScale("_EmissionMap", material.mainTextureScale);
    material.SetTextureOffset("_EmissionMap", material.mainTextureOffset);
    return true;
  }
  private static Texture2D Select(Texture source, Atlas atlas, int index) {
    int w = atlas.W, h = atlas.H;
    // Supersampling factor from 1 to 4: a 128-pixel side gets 4 (512 px out), a 200-pixel side
    // gets 2, and any side from 257 up gets 1.
    int super = Math.Max(1, Math.Min(4, 512 / Math.Max(w, h)));
    int sw = w * super, sh = h * super;
    var raster = new byte[sw * sh];
    float groupWeight = 0f;
    for (int i = 0; i < atlas.Candidate.Length; i++) if (atlas.Group[i] == index) groupWeight += atlas.Candidate[i];
    // Scales this band by first-pass power over the band's candidate total, clamped to 0.84..2.85.
    // For example, 30000 over 20000 gives 1.5 × 1.31 = 1.965.
    float gain = Mathf.Clamp(atlas.PreviousPower / Mathf.Max(1f, groupWeight) * 1.31f, .84f, 2.85f);
    for (int i = 0; i < atlas.Candidate.Length; i++) {
      byte strength = atlas.Candidate[i];
      if (strength == 0 || atlas.Group[i] != index) continue;
      int cx = i % w, cy = i / w, dir = atlas.Direction[i];
      Vector2 along = dir == 0 ? new(0,1) : dir == 1 ? new(1,0) : dir == 2 ? new(-.70710678f,.70710678f) : new(.70710678f,.70710678f);
      Vector2 across = dir == 0 ? new(1,0) : dir == 1 ? new(0,1) : dir == 2 ? new(.70710678f,-.70710678f) : new(.70710678f,.70710678f);
      // Integer pixel step along the track for this direction; Run uses it to look for a
      // continuing candidate.
      int ax = dir == 0 ? 0 : (dir == 2 ? -1 : 1), ay = dir == 1 ? 0 : 1;
      // Half-length of the stroke on one side: 1.14 if a same-band, same-direction candidate lies
      // one step away, 1.53 if the nearest lies two steps away, and otherwise 0.96. The bounds
      // check stops at a one-pixel border.
      float Run(int sign) {
        for (int n = 1; n <= 2; n++) {
          int nx = cx + sign * ax * n, ny = cy + sign * ay * n;
          if (nx < 1 || nx >= w - 1 || ny < 1 || ny >= h - 1) break;
          int j = ny * w + nx;
          if (atlas.Candidate[j] > 0 && atlas.Group[j] == index && atlas.Direction[j] == dir)
            return n == 1 ? 1.14f : 1.53f;
        }
        return .96f;
      }
      float endA = Run(-1), endB = Run(1);
      // Example: strength 100 with gain 1.5 gives power 159 and half-width 0.53 + 0.095 × 0.69 ≈
      // 0.60 source pixels.
      float power = Mathf.Min(255f, strength * gain * 1.06f);
      float width = .53f + .095f * Mathf.Clamp01(strength / 145f);
      // Covers the longest half-length of 1.53 with room to spare, in raster pixels.
      int radius = (int)Mathf.Ceil(2.1f * super);
      int sx = cx * super + super / 2, sy = cy * super + super / 2;
      for (int yy = Math.Max(0, sy - radius); yy <= Math.Min(sh - 1, sy + radius); yy++) {
        for (int xx = Math.Max(0, sx - radius); xx <= Math.Min(sw - 1, sx + radius); xx++) {
          // Offset of this raster pixel's centre from the candidate's centre, in source pixels,
          // projected onto the stroke axes.
          float px = (xx + .5f) / super - (cx + .5f), py = (yy + .5f) / super - (cy + .5f);
          float u = px * along.x + py * along.y, v = px * across.x - py * across.y;
          var halfLength = u < 0f ? endA : endB;
          float endRadius = Mathf.Abs(u) / halfLength, gateRadius = Mathf.Abs(v) / width;
          // Pixels outside the footprint are skipped. Inside it, each axis fades from full at
          // about 30% of its radius to zero at the edge, and the two fades multiply.
          if (endRadius >= 1f || gateRadius >= 1f) continue;
          float end = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.31f, 1f, endRadius));
          float side = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.29f, 1f, gateRadius));
          int o = yy * sw + xx;
          byte raised = (byte)Mathf.RoundToInt(power * (side * end));
          // Overlapping strokes keep the brightest value instead of adding, so the byte never
          // exceeds 255.
          if (raised > raster[o]) raster[o] = raised;
        }
      }
    }
    var pixels = new Color32[raster.Length];
    for (int i = 0; i < pixels.Length; i++) {
      byte value = raster[i];
      pixels[i] = new Color32(value, value, value, 255);
    }
    // Linear texture with mipmaps; its wrap modes follow the source so the mask tiles the same
    // way. Apply keeps it readable.
    var output = new Texture2D(sw, sh, TextureFormat.RGBA32, true, true) {
      name = "Pitchit Wayfinder native grain: " + source.name + " [band " + index + "]",
      filterMode = FilterMode.Trilinear, anisoLevel = 2,
      wrapModeU = source.wrapModeU, wrapModeV = source.wrapModeV
    };
    output.SetPixels32(pixels); output.Apply(true, false);
    return output;
  }
  /// <summary>
  /// Returns null for a source under 32 pixels on a side or with too few groove pixels. The blit
  /// scales the whole texture into a target of at most 512×512.
  /// </summary>
  private static Atlas Analyze(Texture source) {
    int W = Math.Min(512, source.width), H = Math.Min(512, source.height);
    if (W < 32 || H < 32) return null;
    // The finally block restores this render target, releases the temporary and destroys the
    // readback texture, even if an exception is thrown.
    var old = RenderTexture.active;
    var target = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
    var readable = new Texture2D(W, H, TextureFormat.RGBA32, false, true);
    try {
      Graphics.Blit(source, target); RenderTexture.active = target;
      readable.ReadPixels(new Rect(0,0,W,H),0,0,false); readable.Apply(false,false);
      var p = readable.GetPixels32();
      var l = new float[p.Length];
      for (int i=0;i<p.Length;i++) l[i]=(.2126f*p[i].r+.7152f*p[i].g+.0722f*p[i].b)/255f;
      var score = new float[l.Length];
      var strong = new List<float>();
      // Dip half-width in pixels, never below 2; a 512-pixel side gives 3.
      int probe = Math.Max(2, Math.Min(W,H)/160);
      // Depth of a dark dip across the normal, or 0. The pixel must be mid-tone and nearly opaque,
      // its two sides probe pixels away must match within 0.082, and the dip must be 0.004..0.095
      // deep. A shoulder two pixels further out must not rise far above it, which rejects points
      // inside a wider valley.
      float Trough(int j, int normal) {
        float a=l[j-probe*normal],b=l[j+probe*normal],v=l[j];
        if (v<.025f || v>.840f || p[j].a<230 || Mathf.Abs(a-b)>.082f) return 0f;
        float depth=Mathf.Min(a,b)-v; if (depth<=.004f || depth>.095f) return 0f;
        float shoulder=(l[j-(probe+2)*normal]+l[j+(probe+2)*normal])*.5f;
        return shoulder-v>2.8f*depth+.022f ? 0f : depth;
      }
      // Finer test against the immediate neighbours, with tighter limits, for one-pixel grooves.
      float Shallow(int j, int normal) {
        float v=l[j], a=l[j-normal], b=l[j+normal];
        if (v<.030f || v>.830f || p[j].a<230 || Mathf.Abs(a-b)>.050f) return 0f;
        float depth=Mathf.Min(a,b)-v, shoulder=(l[j-3*normal]+l[j+3*normal])*.5f-v;
        return depth>.0023f && depth<.035f && shoulder<.065f ? depth : 0f;
      }
      float SoftTrough(int j, int normal) { return Mathf.Max(Shallow(j,normal),.76f*Trough(j,normal)); }
      // margin equals the largest x offset the first pass reads (three track steps, one normal
      // step and the probe+2 shoulder), so no sample wraps into another row.
      int step=Math.Max(2,Math.Min(W,H)/210), margin=probe+3*step+3;
      // Horizontal, vertical and two diagonal normals. Each tangent runs across its normal, so a
      // groove is traced along the tangent.
      var normals=new[]{1,W,W+1,W-1}; var tangents=new[]{W,1,W-1,W+1};
      for (int y=margin;y<H-margin;y++) for (int x=margin;x<W-margin;x++) {
        int i=y*W+x; float best=0f;
        for (int k=0;k<normals.Length;k++) {
          int n=normals[k],t=tangents[k], tt=step*t;
          float center=Trough(i,n); if (center==0f) continue;
          int track=0; float energy=0f, neg=0f, pos=0f;
          for (int o=-3;o<=3;o++) { int j=i+o*tt; float d=Mathf.Max(Trough(j,n),.78f*Mathf.Max(Trough(j-n,n),Trough(j+n,n)));
            if (d>=.004f) { track++; energy+=d; if (o<0) neg+=d; if (o>0) pos+=d; } }
          // A direction counts only if at least 5 of the 7 samples spaced step apart along the
          // tangent show a dip, with a one-pixel sideways shift allowed at 78%, and both sides of
          // the centre contribute.
          if (track<5 || neg<.010f || pos<.010f) continue;
          float evidence=Mathf.Min(center,energy/7f); if (evidence>best) best=evidence;
        }
        if (best<=.005f) continue;
        score[i]=best; strong.Add(best);
      }
      // Fewer scored pixels than 0.5% of the image means no usable grain; a 512×512 source needs
      // 1311.
      if (strong.Count<l.Length*.005f) return null;
      strong.Sort();
      // low is the score ranked at 11% of all pixels from the top, or the smallest score when
      // fewer pixels are scored. high is the 98th-percentile score, kept at least 0.006 above low.
      float low=Mathf.Max(.006f,strong[Math.Max(0,strong.Count-(int)(l.Length*.110f))]), high=Mathf.Max(low+.006f,strong[(int)((strong.Count-1)*.980f)]);
      var candidate=new byte[l.Length]; var group=new byte[l.Length]; var direction=new byte[l.Length]; var evidence8=new byte[l.Length]; long power=0;
      for (int i=0;i<l.Length;i++) { byte e=(byte)Mathf.RoundToInt(Mathf.Clamp01((score[i]-low)/(high-low))*255f); evidence8[i]=e; power+=e; }
      int cellLength=Math.Max(12,Math.Min(W,H)/5);
      for (int y=margin;y<H-margin;y++) for (int x=margin;x<W-margin;x++) {
        // Looks for fainter grooves beside the strong ones: a pixel whose own byte is 112 or more,
        // or that has a direct neighbour at 172 or more, is skipped. Only this pass sets
        // candidates.
        int i=y*W+x; if (evidence8[i]>=112 || evidence8[i-1]>=172 || evidence8[i+1]>=172 || evidence8[i-W]>=172 || evidence8[i+W]>=172) continue;
        float best=0f; int bestDirection=-1;
        for (int k=0;k<normals.Length;k++) { int n=normals[k],t=tangents[k]; float center=SoftTrough(i,n); if (center==0f) continue;
          int before=0, after=0; float energy=0f;
          for (int o=-5;o<=5;o++) { if (o==0) continue; int j=i+o*t; float d=Mathf.Max(SoftTrough(j,n),.72f*Mathf.Max(SoftTrough(j-n,n),SoftTrough(j+n,n)));
            if (d>=.0028f) { if (o<0) before++; else after++; energy+=d; } }
          // Needs at least 3 dip samples on each side among the 10 tangent neighbours; net is the
          // centre depth capped by energy/8.
          if (before<3 || after<3) continue;
          float net=Mathf.Min(center,energy*.125f); if (net>best) { best=net; bestDirection=k; }
        }
        if (best<.00315f) continue;
        float along=bestDirection==2 ? (x+y)*.7071f : bestDirection==1 ? y : bestDirection==0 ? x : (x-y)*.7071f + W;
        float across=bestDirection==2 ? (x-y)*.7071f + W : bestDirection==1 ? x : bestDirection==0 ? y : (x+y)*.7071f;
        // Buckets pixels into cells cellLength long and 1.5×cellLength wide using
        // direction-dependent coordinates. The cell hash plus the long index, masked to 0..3,
        // gives the band, so bands change in blocks.
        int alongCell=Mathf.FloorToInt(along/cellLength);
        int acrossCell=Mathf.FloorToInt(across/(1.5f*cellLength));
        group[i]=(byte)(((int)Mix((uint)(acrossCell*unchecked((int)0x9e3779b9)) ^ (uint)(bestDirection*unchecked((int)0xc2b2ae35))) + alongCell) & 3);
        direction[i]=(byte)bestDirection;
        // Values of best from 0.00315 to 0.0035 map to strengths 22..37, then rise linearly to 225
        // at 0.0385; for example, best 0.021 gives 131.
        candidate[i]=(byte)Mathf.RoundToInt(best<.0035f ? Mathf.Lerp(22,37,Mathf.InverseLerp(.00315f,.0035f,best)) : Mathf.Lerp(37,225,Mathf.Clamp01((best-.0035f)/.035f)));
      }
      return new Atlas { W=W,H=H,Candidate=candidate,Group=group,Direction=direction,PreviousPower=power };
    } finally { RenderTexture.active=old; RenderTexture.ReleaseTemporary(target); UnityEngine.Object.Destroy(readable); }
  }
  /// <summary>
  /// Also forgets failed sources, so later Bind calls analyse them again.
  /// </summary>
  internal static void Dispose() {
    foreach (var atlas in Cache.Values) if (atlas != null) foreach (var mask in atlas.Masks) if (mask) UnityEngine.Object.Destroy(mask);
    Cache.Clear();
  }
}
