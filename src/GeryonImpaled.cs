/*
 * Links an enemy's death to a later cutscene event in level 8-4. Died stores the voice and the
 * time, and the postfix, which runs after every ObjectActivator.Activate(bool) call, waits for an
 * object named "Impact" to play "Impaled". Each stored death plays at most once.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraVox
{
    [HarmonyPatch(typeof(ObjectActivator), "Activate", new[] { typeof(bool) })]
    static class GeryonImpaled
    {
        private const float Watch = 60f;

        private static EnemyVoice geryon;
        private static float diedAt;

        public static void Died(EnemyVoice voice)
        {
            geryon = voice;
            diedAt = Time.time;
            voice.Report("Impaled", "waiting for the cutscene");
        }

        static void Postfix(ObjectActivator __instance)
        {
            ModLog.Guard("Geryon impaled", () =>
            {
                if (geryon == null || __instance.name != "Impact" || VoiceBank.CurrentLevel != "8-4")
                    return;

                var voice = geryon;
                // The voice is cleared before the time check, so a late impact still uses up the
                // stored death and later activations do nothing.
                geryon = null;
                float since = Time.time - diedAt;
                // Example: an impact 75 s after Died is more than Watch (60 s), so it is dropped
                // without a line.
                if (since > Watch)
                    return;

                voice.Report("Impaled", $"cutscene impact, {since:0.0} s after death");
                voice.SayDetached("Impaled");
            });
        }
    }
}
