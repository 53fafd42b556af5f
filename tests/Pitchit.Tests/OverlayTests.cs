// Wayfinder overlays on authored surfaces, on board meshes built here to fit the layouts.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Pitchit.Tests;

public class OverlayTests
{
    /// <summary>
    /// Every piece is built here, and the camera distances in the roof test are measured from it.
    /// </summary>
    static readonly Vector3 At = new(0, 40, 2);

    /// <summary>
    /// Picks a vector component by axis index 0, 1 or 2; Unit gives the matching unit vector.
    /// </summary>
    static float Of(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    static Vector3 Unit(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;

    /// <summary>Boards as the game authors them, 66 vertices and 44 triangles each: every face of a
    /// box is a row of quads along its longer side, in strips of two quads (eleven strips).</summary>
    static Mesh Boards(string name, params (Vector3 min, Vector3 size)[] boards)
    {
        var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        foreach (var (min, size) in boards)
            for (int f = 0; f < 6; f++)
            {
                // Face f has its normal on axis a = f / 2 (faces 0 and 1 on x, 2 and 3 on y, 4 and
                // 5 on z); b is swapped to the longer of the other two axes so quads run along it.
                int a = f / 2, b = (a + 1) % 3, c = (a + 2) % 3;
                if (Of(size, b) < Of(size, c)) (b, c) = (c, b);
                // Even faces point toward negative a and odd faces toward positive a, and ccw sets
                // the winding so the triangles face along that normal.
                Vector3 normal = Unit(a) * (f % 2 * 2 - 1);
                bool ccw = Vector3.Dot(Vector3.Cross(Unit(b), Unit(c)), normal) > 0;
                // Five faces take two strips and the last takes one, giving 11 strips of 6
                // vertices and 4 triangles: 66 and 44 per board.
                int strips = f < 5 ? 2 : 1;
                for (int k = 0; k < strips; k++)
                {
                    int at = v.Count;
                    for (int j = 0; j < 3; j++)
                        for (int side = 0; side < 2; side++)
                        {
                            // u advances half a strip per step: with two strips, k 1 and j 2 give
                            // (2 + 2) / 4 = 1, the face's far edge.
                            float u = (2f * k + j) / (2 * strips);
                            v.Add(min + Vector3.Scale(size, Unit(a) * (f % 2) + Unit(b) * u + Unit(c) * side));
                            n.Add(normal);
                            uv.Add(new Vector2(u, side));
                        }
                    for (int j = 0; j < 2; j++)
                    {
                        int p = at + 2 * j;
                        // Quad j spans vertices p to p + 3, two steps along u by two sides, split
                        // into two triangles.
                        t.AddRange(ccw ? new[] { p, p + 2, p + 3, p, p + 3, p + 1 } : new[] { p, p + 3, p + 2, p, p + 1, p + 3 });
                    }
                }
            }
        var mesh = new Mesh { name = name, vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray() };
        mesh.SetTriangles(t, 0);
        return mesh;
    }

    /// <summary>A wooden piece drawing the mesh, coated with Wayfinder purple by the player beside it.</summary>
    static WearNTear Coated(World world, string prefab, Mesh mesh, bool noRoofWear = true)
    {
        WearNTear piece = world.Piece(prefab, At, null, noRoofWear);
        // The built mesh replaces the mesh of the piece's m_new model before coating.
        piece.m_new.GetComponent<MeshFilter>().sharedMesh = mesh;
        // Midday debug time, so the press coats by day.
        world.Env.m_debugTimeOfDay = true;
        world.Env.m_debugTime = 0.5f;
        world.Hold("Pitchit_WayfinderPurple");
        world.Press();
        return piece;
    }

    static void TimeOfDay(World world, float time)
    {
        world.Env.m_debugTime = time;
        Engine.Run(0.25f);
    }

    /// <summary>
    /// The glow is found by its child object's name; Bands counts its submeshes, one per board
    /// group found.
    /// </summary>
    static MeshRenderer GlowOf(WearNTear piece) =>
        piece.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "Pitchit surface-only night grain");

    static int Bands(WearNTear piece) => GlowOf(piece).GetComponent<MeshFilter>().sharedMesh.subMeshCount;

    [Fact]
    public void StarterRoofGlowsAtNightNearTheCameraWithItsLodGroup()
    {
        using var world = new World();
        var roof = Coated(world, "wood_roof",
            Boards("roof", (new Vector3(-1, 0, 0), new Vector3(2, 0.05f, 0.3f)), (new Vector3(-1, 0, 0.3f), new Vector3(2, 0.05f, 0.3f))),
            noRoofWear: false);
        var model = roof.m_new.GetComponent<MeshRenderer>();
        Material wood = model.sharedMaterial;
        // Ripple distance 1 lets the test see night set it to 0 on the shown material.
        wood.SetFloat("_RippleDistance", 1f);
        var lod = roof.gameObject.AddComponent<LODGroup>();
        // The model's LOD entry gains the glow renderer at night and is restored by day.
        lod.SetLODs(new[] { new LOD(0.5f, new Renderer[] { model }) });
        var camera = GameCamera.instance;
        // At 20 units from the piece the glow is enabled; at 40 it is disabled.
        camera.transform.position = At + new Vector3(0, 0, 20);

        TimeOfDay(world, 0f);
        MeshRenderer glow = GlowOf(roof);
        Assert.True(glow.enabled);
        Assert.Equal("Pitchit/WayfinderGrain", glow.sharedMaterial.shader.name);
        Assert.StartsWith("Pitchit authored night opacity", glow.sharedMaterial.mainTexture.name);
        Assert.Contains(glow, lod.GetLODs()[0].renderers);
        Assert.Equal(0f, model.sharedMaterial.GetFloat("_RippleDistance"));
        // Switching the camera to deferred shading swaps the glow to the GBuffer shader.
        camera.GetComponent<Camera>().renderingPath = RenderingPath.DeferredShading;
        Engine.Run(0.25f);
        Assert.Equal("Pitchit/WayfinderGBuffer", glow.sharedMaterial.shader.name);
        camera.transform.position = At + new Vector3(0, 0, 40);
        Engine.Run(0.25f);
        Assert.False(glow.enabled);

        TimeOfDay(world, 0.5f);
        // Day destroys the glow and restores both the source material and the LOD renderers.
        Assert.False(glow);
        Assert.Same(wood, model.sharedMaterial);
        Assert.Equal(new Renderer[] { model }, lod.GetLODs()[0].renderers);

        TimeOfDay(world, 0f);
        Assert.True(GlowOf(roof));
        Object.Destroy(roof.gameObject);
        Assert.Equal(0, WayfinderSurface.ObjectCount);
    }

    [Fact]
    public void SteepRoofWithAnUnreadableMeshIsReadBack()
    {
        using var world = new World();
        Mesh mesh = Boards("roof 67", (Vector3.zero, new Vector3(0.3f, 2, 0.05f)), (new Vector3(0.3f, 0, 0), new Vector3(0.3f, 2, 0.05f)));
        // Uploading with true discards the CPU copy of the mesh, yet the glow still finds both
        // boards.
        mesh.UploadMeshData(true);
        var roof = Coated(world, "wood_roof_67", mesh, noRoofWear: false);
        TimeOfDay(world, 0f);
        Assert.Equal(2, Bands(roof));
    }

    [Fact]
    public void SixBoardWallIsSplitByWallLayout()
    {
        using var world = new World();
        // Four upright boards 0.5 apart and two rails across them give six bands.
        var boards = Enumerable.Range(0, 4).Select(i => (new Vector3(-1 + 0.5f * i, 0, 0), new Vector3(0.2f, 2, 0.1f)))
            .Append((new Vector3(-1, 0.4f, 0.1f), new Vector3(2, 0.2f, 0.1f))).Append((new Vector3(-1, 1.4f, 0.1f), new Vector3(2, 0.2f, 0.1f)));
        var wall = Coated(world, "woodwall", Boards("woodwall", boards.ToArray()));
        TimeOfDay(world, 0f);
        Assert.Equal(6, Bands(wall));
        // Destroying the loader removes the glow and every WayfinderSurface mesh.
        Object.Destroy(world.Loader);
        Assert.False(GlowOf(wall));
        Assert.Equal(0, WayfinderSurface.MeshCount);
    }

    [Fact]
    public void FourPlankFloorIsSplitByFloorBoards()
    {
        using var world = new World();
        // Four planks along z over a lower cross board at y 52.43 give four bands, the cross board
        // adding none.
        var planks = new[] { -0.762f, -0.262f, 0.232f, 0.749f }.Select(x => (new Vector3(x - 0.25f, 52.53f, -1), new Vector3(0.5f, 0.1f, 2)))
            .Append((new Vector3(-1, 52.43f, -0.15f), new Vector3(2, 0.1f, 0.3f)));
        var floor = Coated(world, "wood_floor", Boards("wood_floor_new", planks.ToArray()));
        TimeOfDay(world, 0f);
        Assert.Equal(4, Bands(floor));
    }
}
