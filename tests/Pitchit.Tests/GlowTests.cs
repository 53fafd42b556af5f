/*
 * Checks Wayfinder's night glow on wood. A coated wall shows its source material by day; at night
 * it shows a copy whose emission map lights the darker grooves, at 0.26 the same copy glows at
 * half strength, and a return to day destroys the copy until night builds a fresh one. A
 * grooveless texture gets no mask, and a starter roof with roof wear takes Wayfinder as a
 * decoration while refusing tar.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Pitchit.Tests;

public class GlowTests
{
    /// <summary>
    /// Full-strength emission colour of the blue finish, compared against the night copy.
    /// </summary>
    static readonly Color Blue = Grades.ByFinish(Grades.WayfinderBlue).Emission;

    /// <summary>A mid-grey wood texture, with one-pixel dark grooves running along v every eighth
    /// column when grooved.</summary>
    static Texture2D Wood(bool grooved)
    {
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false, false) { name = "wood_plank_d" };
        texture.SetPixels32(Enumerable.Range(0, 128 * 128).Select(i =>
        {
            // Width 128 is a multiple of 8, so i % 8 == 3 picks every column x with x mod 8 equal
            // to 3; grooves are grey 115 on a ground of 128.
            byte grey = (byte)(grooved && i % 8 == 3 ? 115 : 128);
            return new Color32(grey, grey, grey, 255);
        }).ToArray());
        texture.Apply(false, false);
        return texture;
    }

    /// <summary>Sets the game's debug time of day and runs past AuthoredGrain's throttle.</summary>
    static void At(World world, float day)
    {
        world.Env.m_debugTimeOfDay = true;
        world.Env.m_debugTime = day;
        Engine.Run(0.25f);
    }

    static Material Shown(WearNTear piece) => piece.m_new.GetComponent<MeshRenderer>().sharedMaterial;

    [Fact]
    public void WayfinderWallLightsItsGroovesOnlyByNight()
    {
        using var world = new World();
        At(world, 0.5f);
        Material source = new(World.Wood) { name = "woodwall", mainTexture = Wood(true) };
        WearNTear wall = world.Piece(material: source);
        world.Hold("Pitchit_WayfinderBlue");
        world.Press();
        Assert.Equal(Grades.WayfinderBlue, World.Zdo(wall).GetInt(Coating.FinishKey));
        Assert.Same(source, Shown(wall));

        At(world, 0.9f);
        Material night = Shown(wall);
        Assert.NotSame(source, night);
        var mask = (Texture2D)night.GetTexture("_EmissionMap");
        // The mask is 512 wide, four texels per source pixel, so the texel column i mod 512
        // divided by 4 gives the source column checked below.
        Assert.Equal(512, mask.width);
        Assert.Null(source.GetTexture("_EmissionMap"));
        // Every lit texel of the mask lies on a groove of the wood: within a source pixel of column 3 mod 8.
        Color32[] lit = mask.GetPixels32();
        Assert.Contains(lit, c => c.r > 100);
        for (int i = 0; i < lit.Length; i++)
            if (lit[i].r > 0) Assert.InRange(i % 512 / 4f % 8f, 2.4f, 4.6f);
        Assert.Equal(Blue.b, night.GetColor("_EmissionColor").b, 4);
        Assert.NotNull(AuthoredGrain.GetOriginalMask(3));

        At(world, 0.26f);
        Assert.Same(night, Shown(wall));
        // At 0.26 the same copy stays, with its green emission halved.
        Assert.Equal(Blue.g / 2f, night.GetColor("_EmissionColor").g, 3);

        // Day comes: the glowing copy goes; night again builds a fresh one.
        At(world, 0.5f);
        Assert.Same(source, Shown(wall));
        Assert.False(night);
        At(world, 0.8f);
        Assert.NotSame(source, Shown(wall));
        Assert.NotNull(Shown(wall).GetTexture("_EmissionMap"));
    }

    [Fact]
    public void AWoodWithoutGroovesGetsNoMask()
    {
        using var world = new World();
        At(world, 0.5f);
        Material source = new(World.Wood) { name = "woodwall", mainTexture = Wood(false) };
        WearNTear wall = world.Piece(material: source);
        world.Hold("Pitchit_WayfinderBlue");
        world.Press();
        At(world, 0.9f);
        // Without grooves no mask is made, the emission's blue stays 0 and no temporary render
        // texture is left in use.
        Assert.Null(Shown(wall).GetTexture("_EmissionMap"));
        Assert.Equal(0f, Shown(wall).GetColor("_EmissionColor").b);
        Assert.Equal(0, RenderTexture.TemporariesInUse);
    }

    [Fact]
    public void RoofedStarterWoodTakesWayfinderAsDecorationAndRefusesTar()
    {
        using var world = new World();
        WearNTear roof = world.Piece("wood_roof", noRoofWear: false);
        ItemDrop.ItemData tar = world.Hold("Pitchit_TarPitch");
        world.Press();
        Assert.Equal(1, tar.m_stack);
        Assert.StartsWith("Aim at", world.Hud.LastCenterMessage);

        world.Hold("Pitchit_WayfinderBlue");
        world.Press();
        ZDO zdo = World.Zdo(roof);
        // Wayfinder is stored under DecorativeKey, leaving the coat key at 0.
        Assert.Equal(Grades.WayfinderBlue, zdo.GetInt(Coating.DecorativeKey));
        Assert.Equal(0, zdo.GetInt(Coating.Key));
        Assert.Equal("Finished with wayfinder pitch: neon blue.", world.Hud.LastCenterMessage);
    }
}
