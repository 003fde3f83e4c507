using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace UltraVox
{
    internal static class SpecialMoments
    {
        private const float TollDistance = 40f;

        /// <summary>
        /// Moment names used since the last OnSceneLoaded.
        /// </summary>
        private static readonly HashSet<string> said = new HashSet<string>();

        public static void OnSceneLoaded()
        {
            said.Clear();
            // Includes inactive Ferryman objects.
            foreach (var dock in UnityEngine.Object.FindObjectsOfType<FerrymanFake>(true))
                DockFerryman(dock);
        }

        public static EnemyVoice DockFerryman(FerrymanFake dock)
        {
            // Called at scene load and again on CoinCatch for the same dock object.
            return EnemyVoice.ForStandIn(dock.gameObject, "Ferryman", voice =>
            {
                voice.SayWhenNear("TollApproach", TollDistance);
            });
        }

        public static bool FirstTime(string moment)
        {
            // HashSet.Add returns false for a repeat, so only the first call for a name returns
            // true, and that call also sets the flag.
            return said.Add(moment);
        }

        public static bool Happened(string moment)
        {
            // A read-only check that never sets the flag.
            return said.Contains(moment);
        }

        public static EnemyVoice Wicked()
        {
            // Only active, living enemies of type Wicked that also carry a Wicked component
            // qualify; returns null if none does.
            var wicked = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>()
                .FirstOrDefault(e => e.enemyType == EnemyType.Wicked && !e.dead
                                     && e.GetComponent<Wicked>() != null);
            return wicked != null ? EnemyVoice.For(wicked) : null;
        }
    }

    [HarmonyPatch(typeof(FerrymanFake), "CoinCatch")]
    static class FerrymanTollPaid
    {
        static void Postfix(FerrymanFake __instance)
        {
            ModLog.Guard("Ferryman toll paid", () =>
                SpecialMoments.DockFerryman(__instance).Say("TollPaid"));
        }
    }

    [HarmonyPatch(typeof(FerrymanFake), "StartFight")]
    static class FerrymanFightStart
    {
        static void Postfix(FerrymanFake __instance)
        {
            ModLog.Guard("Ferryman fight start", () =>
            {
                // Private activated field read by reflection: true picks "Deceit", false picks
                // "BattleStart".
                bool attacked =
                    Traverse.Create(__instance).Field<bool>("activated").Value;

                var realEnemy = __instance.realFerryman != null
                    ? __instance.realFerryman.GetComponentInChildren<EnemyIdentifier>(true)
                    : null;
                if (realEnemy != null)
                    EnemyVoice.For(realEnemy).SpawnAs(attacked ? "Deceit" : "BattleStart");
            });
        }
    }
}
