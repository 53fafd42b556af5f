/*
 * Runs the pitch-coating flow in a simulated World: a pitch is held, an attack press aims at a
 * wooden piece, and each test reads the piece's ZDO fields, the HUD's centre message and the pitch
 * stack. The cases cover equipping by use, spending the last pitch, refusals that keep the stack,
 * the game's attack and a held button not coating, taking a piece over from another peer, and a
 * request that times out or is cancelled by unequipping. Each test disposes its own World through
 * a using declaration.
 */
using UnityEngine;
using Xunit;

namespace Pitchit.Tests;

public class CoatingTests
{
    [Fact]
    public void UsingAPitchEquipsItAndAPressCoatsTheAimedPiece()
    {
        using var world = new World();
        WearNTear wall = world.Piece();
        ItemDrop.ItemData pitch = world.Hold("Pitchit_TarPitch", 2);
        Assert.Same(pitch, world.Player.RightItem);
        // UseItem on the equipped pitch unequips it, and a second call equips it again before the
        // press.
        world.Player.UseItem(null, pitch, true);
        Assert.Null(world.Player.RightItem);
        world.Player.UseItem(null, pitch, true);

        world.Press();
        ZDO z = World.Zdo(wall);
        // One press marks the piece coated with 1, stores the tar finish and starts the coat's
        // health at 100, spending one of the two pitches.
        Assert.Equal(1, z.GetInt(Coating.Key));
        Assert.Equal(Grades.Tar, z.GetInt(Coating.FinishKey));
        Assert.Equal(100f, z.GetFloat(ProtectiveCoats.HealthKey));
        Assert.Equal("Rainproofed with tar pitch.", world.Hud.LastCenterMessage);
        Assert.Equal(1, pitch.m_stack);
        Assert.Same(pitch, world.Player.RightItem);

        // The last pitch is spent and leaves the hand.
        world.Piece(at: new Vector3(1, 40, 2));
        // The press on the new piece at x 1 spends the last pitch, which then leaves both the
        // inventory and the hand.
        world.Press();
        Assert.False(world.Player.GetInventory().ContainsItem(pitch));
        Assert.Null(world.Player.RightItem);
    }

    [Fact]
    public void EveryRefusalKeepsThePitchAndSaysWhy()
    {
        using var world = new World();
        ItemDrop.ItemData pitch = world.Hold("Pitchit_TarPitch", 3);
        const string Aim = "Aim at a nearby player-built wooden piece that supports this coating.";

        // A piece further out at z 9, one whose creator is reset to 0 and one built with
        // noRoofWear false each draw the same aim message.
        world.Piece(at: new Vector3(0, 40, 9));
        world.Press();
        Assert.Equal(Aim, world.Hud.LastCenterMessage);

        world.Piece().GetComponent<Piece>().SetCreator(0);
        world.Press();
        Assert.Equal(Aim, world.Hud.LastCenterMessage);

        world.Piece(noRoofWear: false);
        world.Press();
        Assert.Equal(Aim, world.Hud.LastCenterMessage);

        WearNTear warded = world.Piece(at: new Vector3(0, 40, 2));
        var ward = world.Root(new GameObject("guard_stone"));
        ward.transform.position = new Vector3(0, 40, 4);
        ward.AddComponent<ZNetView>();
        ward.AddComponent<Piece>().SetCreator(99);
        ward.AddComponent<PrivateArea>().SetEnabled(true);
        // The enabled ward of player 99 refuses the press on the piece at z 2 until the player is
        // added to its permitted list.
        world.Press();
        Assert.Equal("You do not have permission in this ward.", world.Hud.LastCenterMessage);
        ward.GetComponent<PrivateArea>().AddPermitted(world.Player.GetPlayerID(), "Builder");
        world.Press();
        Assert.Equal(1, World.Zdo(warded).GetInt(Coating.Key));

        // Pressing the coated piece again is refused; of the 3 pitches only the one at 64 was
        // spent.
        world.Press();
        Assert.Equal("This piece already has a coating. Your pitch was kept.", world.Hud.LastCenterMessage);
        Assert.Equal(2, pitch.m_stack);

        ItemDrop.ItemData blue = world.Hold("Pitchit_WayfinderBlue");
        world.Piece(noRoofWear: false);
        world.Press();
        Assert.Equal("Aim at a nearby player-built wooden piece that supports Wayfinder.", world.Hud.LastCenterMessage);
        Assert.Equal(1, blue.m_stack);
    }

    [Fact]
    public void AHeldPitchKeepsTheGameAttackAndAHeldButtonFromFiring()
    {
        using var world = new World();
        world.Piece();
        ItemDrop.ItemData pitch = world.Hold("Pitchit_TarPitch", 3);
        world.Player.SetControls(true, true, false, false);
        Engine.Step();
        Assert.Equal(2, pitch.m_stack);
        // Held down while aiming at a second piece: no second coat.
        world.Piece(at: new Vector3(1, 40, 2));
        // Only the held flag stays set, so for half a second nothing is coated and no game attack
        // starts; a release and a new press coat the second piece.
        world.Player.SetControls(false, true, false, false);
        Engine.Run(0.5f);
        Assert.Equal(2, pitch.m_stack);
        Assert.False(world.Player.InAttack());
        world.Player.SetControls(false, false, false, false);
        Engine.Step();
        world.Press();
        Assert.Equal(1, pitch.m_stack);

        // While the game's own attack runs, a press with the pitch does not coat.
        world.Player.UseItem(null, pitch, true);
        world.Piece(at: new Vector3(2, 40, 2));
        world.Player.SetControls(true, true, false, false);
        Engine.Step();
        Assert.True(world.Player.InAttack());
        // With the pitch re-equipped while the game's attack runs, a further press coats nothing.
        world.Player.UseItem(null, pitch, true);
        world.Player.SetControls(true, true, false, false);
        Engine.Step();
        Assert.Equal(1, pitch.m_stack);
    }

    [Fact]
    public void APieceAnotherPeerOwnsIsHandedOverAndCoated()
    {
        using var world = new World();
        WearNTear wall = world.Piece();
        ZDO z = World.Zdo(wall);
        // Peer 2 owns the wall's ZDO, so the press first takes ownership; afterwards the lease is
        // cleared and the local view owns the piece.
        world.Net.Connect(2);
        z.SetOwner(2);
        ItemDrop.ItemData pitch = world.Hold("Pitchit_TarPitch", 2);
        world.Press();
        Assert.Equal(1, z.GetInt(Coating.Key));
        Assert.Equal(1, pitch.m_stack);
        Assert.Equal("", z.GetString(Coating.Lease));
        Assert.True(wall.GetComponent<ZNetView>().IsOwner());
        // Six more seconds, past the timeout seen in the next test, spend nothing further.
        Engine.Run(6f);
        Assert.Equal(1, pitch.m_stack);
    }

    [Fact]
    public void AnUnansweredRequestTimesOutAndAnUnequipSpendsNothing()
    {
        using var world = new World();
        WearNTear gone = world.Piece();
        // Peer 3 is never connected, so the request goes unanswered and a second press meanwhile
        // is refused.
        World.Zdo(gone).SetOwner(3);
        ItemDrop.ItemData pitch = world.Hold("Pitchit_TarPitch", 2);
        world.Press();
        world.Press();
        Assert.Equal("A coating request is already pending. Your pitch was kept.", world.Hud.LastCenterMessage);
        // The timeout fires after 4.5 and by 5.1 seconds, and the pitch is not spent.
        Engine.Run(4.5f);
        Assert.NotEqual("Coating timed out; your pitch was kept.", world.Hud.LastCenterMessage);
        Engine.Run(0.6f);
        Assert.Equal("Coating timed out; your pitch was kept.", world.Hud.LastCenterMessage);
        Assert.Equal(2, pitch.m_stack);

        WearNTear wall = world.Piece(at: new Vector3(1, 40, 2));
        ZDO z = World.Zdo(wall);
        world.Net.Connect(2);
        z.SetOwner(2);
        world.Player.SetControls(true, true, false, false);
        Engine.Step();
        // Unequipping right after the press cancels the pending coat: no coat mark, a cleared
        // lease and a stack still at 2, though the local view ends up owning the piece.
        world.Player.UseItem(null, pitch, true);
        world.Player.SetControls(false, false, false, false);
        Engine.Run(0.1f);
        Assert.Equal(0, z.GetInt(Coating.Key));
        Assert.Equal("", z.GetString(Coating.Lease));
        Assert.True(wall.GetComponent<ZNetView>().IsOwner());
        Assert.Equal(2, pitch.m_stack);
    }
}
