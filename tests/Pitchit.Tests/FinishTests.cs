// The look of a coat: coated wood swaps its wood materials for tinted copies that
// pieces share and release, and frosted sap builds one shared frosted grain texture per wood texture.
using System.Linq;
using UnityEngine;
using Xunit;

namespace Pitchit.Tests;

/// <summary>
/// The helpers build wood materials with a known colour and gloss, and grain textures with known
/// grooves, so every coated copy can be checked against exact products of those values.
/// </summary>
public class FinishTests
{
    /// <summary>
    /// Each test material starts with this colour, so a glazed copy is checked per channel as Base
    /// times the glaze, e.g. red 0.5 × glaze.r.
    /// </summary>
    static readonly Color Base = new(0.5f, 0.6f, 0.7f, 1f);
    /// <summary>
    /// Frosted pixels must move toward this colour; Gap and Toward measure against it.
    /// </summary>
    static readonly Color32 Frost = new(190, 225, 251, 255);

    /// <summary>
    /// A fresh wood material with Base colour and gloss 0.5, the starting point for the 0.19 and
    /// 0.63 of the gloss test.
    /// </summary>
    static Material Wood(string name = "woodwall", Texture texture = null)
    {
        var m = new Material(World.Wood) { name = name, mainTexture = texture };
        m.SetColor("_Color", Base);
        m.SetFloat("_Glossiness", 0.5f);
        return m;
    }

    /// <summary>
    /// The first mesh renderer under the piece, inactive ones included.
    /// </summary>
    static MeshRenderer Model(WearNTear w) => w.GetComponentsInChildren<MeshRenderer>(true)[0];

    /// <summary>A wall built and coated with the held pitch by a fresh attack press.</summary>
    static WearNTear Coated(World world, Material material, float x = 0)
    {
        // Each call builds at its own x and presses once, so the held stack must cover every coat
        // a test makes.
        WearNTear wall = world.Piece(at: new Vector3(x, 40, 2), material: material);
        world.Press();
        Assert.Equal(1, World.Zdo(wall).GetInt(Coating.Key));
        return wall;
    }

    [Fact]
    public void CoatedWoodTakesTheGlazeAndMetalBesideItStays()
    {
        using var world = new World();
        Material wood = Wood(), metal = new(World.Wood) { name = "woodwall_metal" };
        metal.SetColor("_Color", Base);
        WearNTear wall = world.Piece(material: wood);
        // A second slot named woodwall_metal sits beside the wood; only the wood slot is swapped
        // for a copy.
        Model(wall).sharedMaterials = new[] { wood, metal };
        world.Hold("Pitchit_TarPitch");
        world.Press();
        Material[] mats = Model(wall).sharedMaterials;
        // The copy carries the Pitchit suffix in its name, and its colour is the source colour
        // multiplied by the glaze per channel.
        Assert.Equal("woodwall (Pitchit 2)", mats[0].name);
        Color glaze = Grades.ByFinish(Grades.Tar).Glaze, c = mats[0].GetColor("_Color");
        Assert.Equal(Base.r * glaze.r, c.r, 5);
        Assert.Equal(Base.g * glaze.g, c.g, 5);
        Assert.Equal(Base.b * glaze.b, c.b, 5);
        // The metal slot keeps the very same object, and neither source material's colour is
        // written.
        Assert.Same(metal, mats[1]);
        Assert.Equal(Base, wood.GetColor("_Color"));
        Assert.Equal(Base, metal.GetColor("_Color"));
    }

    [Fact]
    public void WallsOfOneTierShareOneCopyUntilTheLastIsDestroyed()
    {
        using var world = new World();
        Material wood = Wood();
        world.Hold("Pitchit_TarPitch", 2);
        // Two tar walls on the same source material show one shared copy.
        WearNTear first = Coated(world, wood), second = Coated(world, wood, 2);
        Material copy = Model(first).sharedMaterial;
        Assert.NotSame(wood, copy);
        Assert.Same(copy, Model(second).sharedMaterial);
        // Destroying one user keeps the copy alive; Unity's bool conversion reports it destroyed
        // only after the second wall goes.
        Object.Destroy(first.gameObject);
        Assert.True(copy);
        Assert.Same(copy, Model(second).sharedMaterial);
        Object.Destroy(second.gameObject);
        Assert.False(copy);
    }

    [Fact]
    public void DisablingThePlugInPutsTheOriginalsBack()
    {
        using var world = new World();
        Material wood = Wood();
        world.Hold("Pitchit_TarPitch");
        WearNTear wall = Coated(world, wood);
        Material copy = Model(wall).sharedMaterial;
        // Turning the Plugin component off writes the source material back and destroys the copy
        // at once.
        world.Loader.GetComponent<Plugin>().enabled = false;
        Assert.Same(wood, Model(wall).sharedMaterial);
        Assert.False(copy);
    }

    [Fact]
    public void QuittingReleasesCopiesWithoutWritingRenderers()
    {
        using var world = new World();
        world.Hold("Pitchit_TarPitch");
        WearNTear wall = Coated(world, Wood());
        MeshRenderer model = Model(wall);
        Material copy = model.sharedMaterial;
        // Quit destroys the copy but leaves the renderer pointing at it; ReferenceEquals bypasses
        // Unity's overloaded ==, which would treat the destroyed copy as null.
        Engine.Quit();
        Assert.False(copy);
        Assert.True(ReferenceEquals(copy, model.sharedMaterial));
    }

    [Fact]
    public void MattePigmentLowersGlossWhereSheenRaisesIt()
    {
        using var world = new World();
        Material wood = Wood();
        world.Hold("Pitchit_TarPitch_Coal");
        WearNTear graphite = Coated(world, wood);
        world.Hold("Pitchit_TarPitch_SurtlingCore");
        WearNTear ember = Coated(world, wood, 2);
        Assert.Equal(Grades.Charcoal, Grades.ByFinish(World.Zdo(graphite).GetInt(Coating.FinishKey)).Pigment);
        // The coal pigment, charcoal, scales gloss 0.5 by 0.38 to 0.19; surtling core adds 0.26 of
        // 0.5 for 0.63, and the source keeps 0.5.
        Assert.Equal(0.5f * .38f, Model(graphite).sharedMaterial.GetFloat("_Glossiness"), 5);
        Assert.Equal(0.5f + .26f * 0.5f, Model(ember).sharedMaterial.GetFloat("_Glossiness"), 5);
        Assert.Equal(0.5f, wood.GetFloat("_Glossiness"));
    }

    [Fact]
    public void GlowingPigmentLightsTheCopy()
    {
        using var world = new World();
        world.Hold("Pitchit_TarPitch_MushroomMagecap");
        Material copy = Model(Coated(world, Wood())).sharedMaterial;
        // Magecap sets a fixed emission colour, enables the _EMISSION keyword and leaves global
        // illumination flags at None.
        Assert.Equal(new Color(.007f, .017f, .037f, 0f), copy.GetColor("_EmissionColor"));
        Assert.True(copy.IsKeywordEnabled("_EMISSION"));
        Assert.Equal(MaterialGlobalIlluminationFlags.None, copy.globalIlluminationFlags);
    }

    /// <summary>Mid-tone planks with a darker groove every eighth column, the kind of grain frost follows.</summary>
    static Texture2D Grain(int size, string name = "wood_planks_d")
    {
        // Trilinear filtering, anisotropy 4 and clamping let the frosted test check that the copy
        // keeps these settings; columns where x mod 8 is 0, 16 of 128, hold the darker groove.
        var t = new Texture2D(size, size) { name = name, filterMode = FilterMode.Trilinear, anisoLevel = 4, wrapMode = TextureWrapMode.Clamp };
        t.SetPixels32(Enumerable.Range(0, size * size).Select(i => i % size % 8 == 0
            ? new Color32(100, 75, 55, 255) : new Color32(150, 120, 90, 255)).ToArray());
        t.Apply();
        return t;
    }

    /// <summary>Reads a texture back as the engine would: blit into a target, then ReadPixels.</summary>
    static Color32[] Read(Texture t)
    {
        // Going through a temporary sRGB target reads the texture's GPU pixels, so a frosted copy
        // that is not CPU-readable can still be compared; the temporary is released before
        // returning.
        RenderTexture target = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(t, target);
        RenderTexture.active = target;
        var copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false, false);
        copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
        RenderTexture.active = null;
        RenderTexture.ReleaseTemporary(target);
        return copy.GetPixels32();
    }

    /// <summary>
    /// Sum of absolute RGB differences from Frost, e.g. the groove colour (100, 75, 55) gives 90 +
    /// 150 + 196 = 436.
    /// </summary>
    static int Gap(Color32 c) => System.Math.Abs(c.r - Frost.r) + System.Math.Abs(c.g - Frost.g) + System.Math.Abs(c.b - Frost.b);
    /// <summary>Whether every channel of a pixel lies between where it was and the frost colour.</summary>
    static bool Toward(Color32 was, Color32 now) =>
        Between(was.r, now.r, Frost.r) && Between(was.g, now.g, Frost.g) && Between(was.b, now.b, Frost.b) && was.a == now.a;
    /// <summary>
    /// Inclusive range in either direction: was 100 toward 190 accepts 100 to 190, and was 200
    /// toward 190 accepts 190 to 200.
    /// </summary>
    static bool Between(byte was, byte now, byte to) => was <= to ? was <= now && now <= to : to <= now && now <= was;

    [Fact]
    public void FrostedSapShowsAFrostedGrainTexture()
    {
        using var world = new World();
        Texture2D grain = Grain(128);
        Color32[] before = grain.GetPixels32();
        world.Hold("Pitchit_FrostedSapPitch");
        Material copy = Model(Coated(world, Wood(texture: grain))).sharedMaterial;
        Assert.Equal("woodwall (Pitchit 87)", copy.name);
        var frosted = Assert.IsType<Texture2D>(copy.mainTexture);
        // The frosted texture is named after its source and keeps its size, filtering, anisotropy
        // and both wrap modes, with mipmaps built and no temporary render texture left in use.
        Assert.Equal("Pitchit Frosted Sap grain: wood_planks_d", frosted.name);
        Assert.Equal((128, 128, FilterMode.Trilinear, 4, TextureWrapMode.Clamp, TextureWrapMode.Clamp),
            (frosted.width, frosted.height, frosted.filterMode, frosted.anisoLevel, frosted.wrapModeU, frosted.wrapModeV));
        Assert.True(frosted.mipmapCount > 1);
        Assert.Equal(0, RenderTexture.TemporariesInUse);
        Color32[] after = Read(frosted);
        int moved = 0;
        for (int i = 0; i < after.Length; i++) {
            Assert.True(Toward(before[i], after[i]), "pixel " + i + " did not move toward the frost colour");
            // A groove pixel counts as frosted when its distance to Frost shrinks by more than 30;
            // over 100 of the 2048 groove pixels must, and every pixel may move only toward Frost.
            if (i % 128 % 8 == 0 && Gap(after[i]) < Gap(before[i]) - 30) moved++;
        }
        Assert.True(moved > 100, moved + " groove pixels frosted");
        // The source grain's pixels stay untouched.
        Assert.Equal(before, grain.GetPixels32());
    }

    [Fact]
    public void CopiesOfOneTextureShareItsFrostUntilTheLastIsDestroyed()
    {
        using var world = new World();
        Texture2D grain = Grain(128);
        world.Hold("Pitchit_FrostedSapPitch", 2);
        // Different source materials sharing one grain get separate copies but one frosted
        // texture, which outlives the first copy and is destroyed with the last, while the source
        // grain survives.
        WearNTear first = Coated(world, Wood("woodwall", grain)), second = Coated(world, Wood("woodbeam", grain), 2);
        Material a = Model(first).sharedMaterial, b = Model(second).sharedMaterial;
        Assert.NotSame(a, b);
        Texture frosted = a.mainTexture;
        Assert.NotSame(grain, frosted);
        Assert.Same(frosted, b.mainTexture);
        Object.Destroy(first.gameObject);
        Assert.False(a);
        Assert.True(frosted);
        Object.Destroy(second.gameObject);
        Assert.False(frosted);
        Assert.True(grain);
    }

    [Fact]
    public void SmallTextureKeepsThePlainGlaze()
    {
        using var world = new World();
        // A 32-pixel grain is not frosted: the copy keeps the source texture yet still takes the
        // glaze on its colour.
        Texture2D grain = Grain(32);
        world.Hold("Pitchit_FrostedSapPitch");
        Material copy = Model(Coated(world, Wood(texture: grain))).sharedMaterial;
        Assert.Equal("woodwall (Pitchit 87)", copy.name);
        Assert.Same(grain, copy.mainTexture);
        Assert.Equal(Base.b * Grades.ByFinish(Grades.FrostedSap).Glaze.b, copy.GetColor("_Color").b, 5);
    }

    [Fact]
    public void AtMostTwelveFrostedTexturesExist()
    {
        using var world = new World();
        // Coats written straight into the ZDO; the next wear update refreshes the look.
        WearNTear[] walls = Enumerable.Range(0, 13)
            .Select(i => world.Piece(at: new Vector3(3 * i, 40, 9), material: Wood("woodwall", Grain(64, "wood_" + i)))).ToArray();
        foreach (WearNTear wall in walls) {
            World.Zdo(wall).Set(Coating.FinishKey, Grades.FrostedSap);
            World.Zdo(wall).Set(Coating.Key, 1);
        }
        // One step runs the wear update that applies every written coat.
        Engine.Step();
        string[] names = walls.Select(w => Model(w).sharedMaterial.mainTexture.name).ToArray();
        Assert.All(walls, w => Assert.Equal("woodwall (Pitchit 87)", Model(w).sharedMaterial.name));
        // Walls 0 to 11 get frosted grains; the thirteenth keeps its source texture while still
        // showing the sap copy, so at most twelve frosted textures exist.
        Assert.Equal(Enumerable.Range(0, 12).Select(i => "Pitchit Frosted Sap grain: wood_" + i).Append("wood_12"), names);
    }
}
