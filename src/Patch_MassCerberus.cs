using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace UltraVox
{
    [HarmonyPatch(typeof(MassAnimationReceiver))]
    static class MassBurstsOut
    {
        [HarmonyPostfix]
        [HarmonyPatch("GroundBreak")]
        static void GroundBreak(MassAnimationReceiver __instance)
        {
            ModLog.Guard("Mass bursts out", () => Burst(__instance, "ground breaks"));
        }

        [HarmonyPostfix]
        [HarmonyPatch("SmallGroundBreak")]
        static void SmallGroundBreak(MassAnimationReceiver __instance)
        {
            ModLog.Guard("Mass bursts out", () => Burst(__instance, "ground cracks"));
        }

        private static void Burst(MassAnimationReceiver receiver, string how)
        {
            // Only the fake copy in 1-3 speaks. If both GroundBreak and SmallGroundBreak fire,
            // Spoke keeps it to one line.
            if (!receiver.fakeMass || VoiceBank.CurrentLevel != "1-3")
                return;

            var voice = EnemyVoice.ForStandIn(receiver.gameObject, "HideousMass");
            if (voice.Spoke)
                return;

            voice.Report("Spawn", $"bursting out of the ground ({how})");
            voice.Spoke = voice.Say("Spawn");

            var realEnemy = receiver.realMass != null
                ? receiver.realMass.GetComponentInChildren<EnemyIdentifier>(true)
                : null;
            // The real Mass skips its spawn line only if the copy actually spoke.
            if (voice.Spoke && realEnemy != null)
                EnemyVoice.For(realEnemy).SkipSpawnLine("the copy bursting out of the ground already spoke");
        }
    }

    [HarmonyPatch(typeof(StatueFake))]
    static class CerberusStatueWake
    {
        /// <summary>
        /// Slow starts wake 1.4 s after SlowStart; quick spawns wake at Activate.
        /// </summary>
        private const float SlowWakeOffset = 1.4f;

        [HarmonyPostfix]
        [HarmonyPatch("Activate")]
        static void Activate(StatueFake __instance)
        {
            ModLog.Guard("Cerberus statue activated", () =>
            {
                if (__instance.quickSpawn)
                    Wake(__instance);
            });
        }

        [HarmonyPostfix]
        [HarmonyPatch("SlowStart")]
        static void SlowStart(StatueFake __instance)
        {
            ModLog.Guard("Cerberus statue slow start", () =>
                EnemyVoice.ForStandIn(__instance.gameObject, "Cerberus")
                    .StartCoroutine(WakeAfter(__instance, SlowWakeOffset)));
        }

        private static IEnumerator WakeAfter(StatueFake statue, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // The statue may have been destroyed during the wait.
            if (statue != null)
                ModLog.Guard("Cerberus statue slow wake", () => Wake(statue));
        }

        /// <summary>
        /// A prefix, so the wake happens before Done runs. Whichever path reaches Wake first
        /// speaks; Done also records StatueWokeAt.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Done")]
        static void Done(StatueFake __instance)
        {
            ModLog.Guard("Cerberus statue done", () =>
            {
                Wake(__instance);
                EnemyVoice.StatueWokeAt = Time.time;
            });
        }

        private static void Wake(StatueFake statue)
        {
            var voice = EnemyVoice.ForStandIn(statue.gameObject, "Cerberus");
            if (!voice.Spoke)
                voice.Spoke = voice.Say("Spawn");
        }
    }
}
