/*
 * Tests that a pitch coating, applied by holding a pitch and pressing attack at the aimed piece,
 * changes how a wooden piece wears and takes damage, and that disabling the plug-in removes those
 * effects.
 */
using UnityEngine;
using Xunit;

namespace Pitchit.Tests;

public class WeatherTests
{
    [Fact]
    public void RainWearsOnlyTheUncoatedPieceUntilThePlugInStops()
    {
        using var world = new World();
        WearNTear bare = world.Piece(at: new Vector3(3, 40, 2));
        // The coat goes on the piece created last, because Piece makes the player aim at each new
        // piece; bare was made first and stays uncoated.
        WearNTear coated = world.Piece();
        world.Hold("Pitchit_TarPitch");
        world.Press();
        world.Env.SetForceEnvironment("Rain");
        Engine.Run(5f);
        Assert.True(bare.GetHealth() < 100f);
        Assert.Equal(100f, coated.GetHealth());

        // At height 20 the coating no longer keeps rain wear off, so health drops; the last check
        // compares against this value.
        coated.transform.position = new Vector3(0, 20, 2);
        Engine.Run(3f);
        float underWater = coated.GetHealth();
        Assert.True(underWater < 100f);

        coated.transform.position = new Vector3(0, 40, 2);
        world.Loader.GetComponent<Plugin>().enabled = false;
        Engine.Run(3f);
        Assert.True(coated.GetHealth() < underWater);
    }

    [Fact]
    public void FrostedSapStopsFireAndStonewashHalvesEveryHit()
    {
        using var world = new World();
        WearNTear Coat(string pitch, float x)
        {
            WearNTear w = world.Piece(at: new Vector3(x, 40, 2));
            world.Hold(pitch);
            world.Press();
            return w;
        }
        WearNTear frosted = Coat("Pitchit_FrostedSapPitch", 0), tar = Coat("Pitchit_TarPitch", 1), stone = Coat("Pitchit_StonewashPitch", 2);
        HitData Fire() => new HitData { m_damage = new HitData.DamageTypes { m_fire = 30f } };
        frosted.Damage(Fire());
        tar.Damage(Fire());
        // Stonewash halves the 40 blunt to 20, leaving 80; tar takes the full 30 fire.
        stone.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 40f } });
        Assert.Equal(100f, frosted.GetHealth());
        Assert.Equal(70f, tar.GetHealth());
        Assert.Equal(80f, stone.GetHealth());

        world.Loader.GetComponent<Plugin>().enabled = false;
        frosted.Damage(Fire());
        Assert.Equal(70f, frosted.GetHealth());
    }
}
