using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Pitchit.Tests;

public class StartTests
{
    static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));

    [Fact]
    public void AwakePatchesTheGameAndDestroyUnpatchesIt()
    {
        var loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();
        Assert.True(Plugin.Running);
        // ObjectDB Awake and CopyOtherDB, ZNetScene Awake, UseItem, UnequipItem, PlayerAttackInput,
        // WearNTear Awake, OnDestroy, UpdateWear and Damage.
        Assert.Equal(10, Patched());
        Object.Destroy(loader);
        Assert.False(Plugin.Running);
        Assert.Equal(0, Patched());
    }
}
