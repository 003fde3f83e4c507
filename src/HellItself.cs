/*
 * Voices a narrator called "HellItself" in a fixed set of levels, speaking from its own voice pack
 * through a temporary voice object. The Harmony patches below spot scripted moments: level start,
 * a door opening soon after a level's boss dies, the first slow motion in 6-1, a music trigger in
 * 8-1, puppet spawns in 7-3, and the "Impact" activator in 8-4. Each patch calls HellItself.Say,
 * which asks SpecialMoments.FirstTime for permission and then starts a coroutine on the plugin.
 * Boss doors take two steps: EnemyDied stores the time of the boss's death, and DoorOpened uses
 * that time and then clears it.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraVox
{
    /// <summary>
    /// Hell Itself: a narrator for a set of levels.
    /// Voice comes from his own character pack, played from a stand-in voice source.
    /// </summary>
    static class HellItself
    {
        /// <summary>
        /// Used as the voice pack name passed to VoiceBank and as the character given to the
        /// temporary voice.
        /// </summary>
        public const string Name = "HellItself";
        /// <summary>
        /// Measured in unscaled real time, because Speak compares it with realtimeSinceStartup, so
        /// slow motion does not lengthen it.
        /// </summary>
        const float LoadingWait = 5;
        /// <summary>
        /// A door counts as the boss door only if it opens within this many seconds of the boss's
        /// death.
        /// </summary>
        const float BossDoorWait = 20;
        const float CurtainCallDelay = 2;
        /// <summary>
        /// A multiplier, not an absolute volume: a source at 0.8 drops to 0.4.
        /// </summary>
        const float ApplauseVolume = 0.5f;

        /// <summary>
        /// Say and LevelStarted do nothing when the current level is not in this set.
        /// </summary>
        static readonly HashSet<string> Levels = new HashSet<string>
        {
            "0-1", "0-5", "1-1", "1-4", "2-1", "2-4", "3-1", "3-2", "4-1", "4-4",
            "5-1", "5-4", "6-1", "6-2", "7-1", "7-3", "7-4", "8-1", "8-3", "8-4",
            "P-1", "P-2"
        };

        // level -> the boss whose death opens the door, and the event said then
        static readonly Dictionary<string, (EnemyType, string)> BossDoors = new Dictionary<string, (EnemyType, string)>
        {
            { "0-1", (EnemyType.MaliciousFace, "FinalDoor") },
            { "0-5", (EnemyType.Cerberus, "Gates") },
        };

        /// <summary>
        /// -1 means no boss death is waiting for a door; otherwise it holds the Time.time of the
        /// last boss death.
        /// </summary>
        static float bossDiedAt = -1;

        static bool InLevel { get { return Levels.Contains(VoiceBank.CurrentLevel); } }

        /// <summary>
        /// Runs on every scene load, called from Plugin's sceneLoaded handler, so a death time from
        /// one level never carries into the next.
        /// </summary>
        public static void OnSceneLoaded()
        {
            bossDiedAt = -1;
            if (InLevel)
                VoiceBank.Request(Name);
        }

        /// <summary>
        /// The FirstTime key is "Hell itself " plus the event, so each event is only voiced when
        /// SpecialMoments allows that key.
        /// </summary>
        public static void Say(string evt, string clue, float delay = 0, bool subtitle = true)
        {
            if (!InLevel || !SpecialMoments.FirstTime("Hell itself " + evt)) return;
            Plugin.Instance.StartCoroutine(Speak(evt, clue, delay, subtitle));
        }

        static IEnumerator Speak(string evt, string clue, float delay, bool subtitle)
        {
            // WaitForSeconds uses scaled time, so slow motion lengthens this delay, unlike the
            // loading wait below.
            if (delay > 0) yield return new WaitForSeconds(delay);
            // Once this deadline passes, it goes on and speaks whether or not the pack has loaded.
            float giveUp = Time.realtimeSinceStartup + LoadingWait;
            while (!VoiceBank.IsLoaded(Name) && Time.realtimeSinceStartup < giveUp)
                yield return null;

            // a throwaway voice source: clue logging and subtitles come from EnemyVoice
            var go = new GameObject("UltraVox Hell Itself");
            var voice = EnemyVoice.ForStandIn(go, Name);
            // The object is destroyed 30 s after it is created, so one call cannot leave objects
            // behind.
            Object.Destroy(voice.gameObject, 30);
            voice.Report("Clue", clue);
            voice.SayOutsideGame(evt, subtitle);
        }

        public static void LevelStarted(string how)
        {
            if (!InLevel) return;
            // Both the first-door and the timer patches call this. This check, together with Say's
            // FirstTime gate, decides whether the later of the two calls still speaks.
            if (VoiceBank.HasUnplayedLevelLine(Name, "Door"))
                Say("Door", $"level start ({how})");
        }

        public static void EnemyDied(EnemyIdentifier eid)
        {
            // Only levels listed in BossDoors count, and only when the dying enemy is of that
            // level's boss type.
            if (!BossDoors.TryGetValue(VoiceBank.CurrentLevel, out var boss) || eid.enemyType != boss.Item1)
                return;
            // Only the last living boss of that type records a time. With two Cerberus in 0-5, the
            // first death returns here because the second is still alive.
            foreach (var other in Object.FindObjectsOfType<EnemyIdentifier>())
                if (other.enemyType == boss.Item1 && !other.dead) return;
            bossDiedAt = Time.time;
        }

        public static void DoorOpened(Component door)
        {
            // A door only counts after a boss death has been recorded.
            if (!BossDoors.TryGetValue(VoiceBank.CurrentLevel, out var boss) || bossDiedAt < 0)
                return;
            float since = Time.time - bossDiedAt;
            // If the boss died at t=100, a door opening at 115 (15 s later) is voiced, but one at
            // 125 is ignored.
            if (since > BossDoorWait) return;
            // Cleared, so only the first qualifying door after the death speaks.
            bossDiedAt = -1;
            Say(boss.Item2, $"door '{EarthmoverMoments.PathOf(door.transform)}' opened {since:0.0} s after the boss died");
        }

        public static void CurtainCall()
        {
            // Guarded so the volume is cut only when FirstTime allows; a second pass would halve
            // it again.
            if (!SpecialMoments.FirstTime("Applause turned down")) return;
            // Passing true includes inactive objects, so applause sources that are not playing yet
            // are also turned down.
            foreach (var source in Object.FindObjectsOfType<AudioSource>(true))
                if (source.name.StartsWith("Applause")
                    || (source.clip != null && source.clip.name.IndexOf("applause", System.StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    source.volume *= ApplauseVolume;
                    if (Plugin.LogVoiceEvents.Value)
                        Plugin.Log.LogInfo($"Clue: turned down {source.clip?.name} on '{EarthmoverMoments.PathOf(source.transform)}'");
                }
            // Geryon's clue is fixed here; the line plays after CurtainCallDelay seconds, through
            // Say's own checks.
            Say("CurtainCall", "Geryon impaled", CurtainCallDelay);
        }
    }

    /// <summary>
    /// 8-4: the "Impact" activator turns the applause down and starts the curtain call.
    /// </summary>
    [HarmonyPatch(typeof(ObjectActivator), "Activate", new System.Type[] { typeof(bool) })]
    static class HellCurtainCall
    {
        // Runs after every ObjectActivator.Activate(bool) call, but only 8-4's object named
        // "Impact" triggers the curtain call.
        static void Postfix(ObjectActivator __instance)
        {
            ModLog.Guard("Hell Itself curtain call", () =>
            {
                if (VoiceBank.CurrentLevel == "8-4" && __instance.name == "Impact")
                    HellItself.CurtainCall();
            });
        }
    }

    // ----- level start and boss doors -----

    [HarmonyPatch(typeof(OnLevelStart), "StartLevel")]
    static class HellLevelStart
    {
        // only a call that actually starts the level counts
        static void Prefix(bool ___activated, out bool __state) { __state = !___activated; }

        /// <summary>
        /// __state is true only if the level had not been activated before this call.
        /// </summary>
        static void Postfix(bool __state)
        {
            ModLog.Guard("Hell Itself level start", () => { if (__state) HellItself.LevelStarted("first door"); });
        }
    }

    [HarmonyPatch(typeof(StatsManager), "StartTimer")]
    static class HellTimerStart
    {
        /// <summary>
        /// Fires on every timer start; LevelStarted and Say do the filtering.
        /// </summary>
        static void Postfix()
        {
            ModLog.Guard("Hell Itself timer start", () => HellItself.LevelStarted("timer"));
        }
    }

    [HarmonyPatch(typeof(Door), "Open")]
    static class HellDoorOpens
    {
        /// <summary>
        /// True only if the door was closed before Open ran, so opening an already open door is
        /// ignored.
        /// </summary>
        static void Prefix(Door __instance, out bool __state) { __state = !__instance.open; }

        static void Postfix(Door __instance, bool __state)
        {
            ModLog.Guard("Hell Itself door", () => { if (__state) HellItself.DoorOpened(__instance); });
        }
    }

    [HarmonyPatch(typeof(FinalDoor), "Open")]
    static class HellFinalDoorOpens
    {
        /// <summary>
        /// Counts only a door that was neither open nor about to open.
        /// </summary>
        static void Prefix(FinalDoor __instance, out bool __state)
        {
            __state = !__instance.opened && !__instance.aboutToOpen;
        }

        static void Postfix(FinalDoor __instance, bool __state)
        {
            ModLog.Guard("Hell Itself final door", () => { if (__state) HellItself.DoorOpened(__instance); });
        }
    }

    /// <summary>
    /// A boss's death, so the door opening after it can be voiced.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), "Death", new System.Type[] { typeof(bool) })]
    static class HellBossDies
    {
        // Records whether the enemy was already dead, so EnemyDied runs only when it changes from
        // alive to dead.
        static void Prefix(EnemyIdentifier __instance, out bool __state) { __state = __instance.dead; }

        static void Postfix(EnemyIdentifier __instance, bool __state)
        {
            ModLog.Guard("Hell Itself boss death", () => { if (!__state && __instance.dead) HellItself.EnemyDied(__instance); });
        }
    }

    /// <summary>
    /// 6-1: the first slow motion to switch on.
    /// </summary>
    [HarmonyPatch(typeof(SlowMo), "OnEnable")]
    static class HellCityLanding
    {
        /// <summary>
        /// A prefix on OnEnable: every enable in 6-1 calls Say, and FirstTime limits how often it
        /// is voiced.
        /// </summary>
        static void Prefix(SlowMo __instance)
        {
            ModLog.Guard("Hell Itself city", () =>
            {
                if (VoiceBank.CurrentLevel == "6-1")
                    HellItself.Say("City", $"slow motion '{EarthmoverMoments.PathOf(__instance.transform)}'");
            });
        }
    }

    // ----- fixed triggers: fake exit, blood tree -----

    [HarmonyPatch(typeof(MusicChanger), "Change")]
    static class HellFakeExit
    {
        static void Prefix(MusicChanger __instance)
        {
            ModLog.Guard("Hell Itself fake exit", () =>
            {
                // Also requires the trigger to be active in the hierarchy, not just named
                // correctly and called.
                if (VoiceBank.CurrentLevel == "8-1" && __instance.name == "FakeExitOutsideMusicTrigger"
                    && __instance.gameObject.activeInHierarchy)
                    HellItself.Say("FakeExit", $"music trigger '{EarthmoverMoments.PathOf(__instance.transform)}'");
            });
        }
    }

    [HarmonyPatch(typeof(EnemySpawnRadius), "SpawnEnemy")]
    static class HellBloodTree
    {
        // any spawn in 7-3, without a subtitle
        static void Postfix(EnemySpawnRadius __instance)
        {
            ModLog.Guard("Hell Itself blood tree", () =>
            {
                // Passes false for subtitle, so this line plays without a subtitle.
                if (VoiceBank.CurrentLevel == "7-3")
                    HellItself.Say("BloodTree", $"puppet spawner '{EarthmoverMoments.PathOf(__instance.transform)}'", 0, false);
            });
        }
    }
}
