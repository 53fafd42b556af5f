/*
 * What a protective coat does beyond rain. Before Coating.Apply writes a coat, it records the
 * piece's health at that moment in the piece's ZDO. While the plug-in runs, the patch on the
 * game's damage entry takes the fire out of every hit on a fire-resistant coat and halves every
 * hit on a stonewashed one; all other pieces take the game's damage.
 */
using HarmonyLib;

namespace Pitchit;

internal static class ProtectiveCoats
{
    /// <summary>
    /// ZDO keys: HealthKey holds the health before the coat; Health is the game's own health value.
    /// </summary>
    internal const string HealthKey = "teldalio.pitchit.health.before.v1";
    const string Health = "health";

    internal static void RecordHealthBeforeApplying(WearNTear w, ZDO z, int finish)
    {
        z.Set(HealthKey, z.GetFloat(Health, w.m_health));
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    private static class Damage
    {
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            if (!Plugin.Running || hit == null || !Coating.IsCoated(__instance)) return;
            int finish = __instance.GetComponent<ZNetView>().GetZDO().GetInt(Coating.FinishKey);
            if (Grades.HasFireResistance(finish)) hit.m_damage.m_fire = 0f;
            if (Grades.HasStonewashReinforcement(finish)) hit.m_damage.Modify(0.5f);
        }
    }
}
