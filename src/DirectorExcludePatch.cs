using HarmonyLib;
using REPOLib.Modules;

namespace Mannequin
{
    /// PoolWeight = 0 keeps it out of the regular monster picks: our setup is stripped from the director's
    /// difficulty lists before each pick.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    static class DirectorExcludePatch
    {
        static void Prefix(EnemyDirector __instance)
        {
            // Only acts when PoolWeight is 0 and the setup exists.
            if (Plugin.CfgPoolWeight.Value > 0 || Plugin.Setup == null) return;
            string n = Plugin.Setup.name;
            // All three difficulty lists are cleaned.
            int removed = Strip(__instance.enemiesDifficulty1, n) + Strip(__instance.enemiesDifficulty2, n)
                        + Strip(__instance.enemiesDifficulty3, n);
            if (removed > 0) Plugin.Log.LogInfo("[Mannequin] Removed from the regular monster picks (PoolWeight = 0).");
        }

        static int Strip(System.Collections.Generic.List<EnemySetup> list, string n)
        {
            if (list == null) return 0;
            // Matches by reference or by name, so copies with the same name are also removed.
            return list.RemoveAll(s => s == Plugin.Setup || (s != null && s.name == n));
        }
    }
}
