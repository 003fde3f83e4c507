using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace UltraVox
{
    [HarmonyPatch(typeof(V2))]
    static class V2Moments
    {
        /// <summary>
        /// Name of the scene object whose activation marks V2 falling in 4-4. V2FallStarts and
        /// Splatter both use it.
        /// </summary>
        public const string FallActivator = "V2 Fall Activator";

        /// <summary>
        /// Reads V2's private dead field; KnockedOut treats true as beaten, as opposed to only
        /// knocked down.
        /// </summary>
        private static readonly AccessTools.FieldRef<V2, bool> dead =
            AccessTools.FieldRefAccess<V2, bool>("dead");

        /// <summary>
        /// Time each V2 instance ran Start. If an instance is missing, TryGetValue yields 0, so
        /// "since" becomes the whole Time.time.
        /// </summary>
        private static readonly Dictionary<V2, float> appearedAt = new Dictionary<V2, float>();

        private const float WindowBreakDelay = 0.25f;
        /// <summary>
        /// A 1-4 knockout within 20 s of appearing says "Death" instead of "Defeated".
        /// </summary>
        private const float SpeedrunTime     = 20f;
        private const float SplatterDelay    = 3f;
        /// <summary>
        /// Splatter gives up this many seconds after it starts. SplatterDelay is the wait after
        /// player movement turns off.
        /// </summary>
        private const float SplatterWatch    = 20f;
        /// <summary>
        /// Seconds the scream plays before it is stopped and its object destroyed.
        /// </summary>
        private const float ScreamLength     = 1.35f;

        /// <summary>
        /// StatsManager restart count saved at the last escape. Start compares it with the current
        /// count to tell whether a restart happened in between.
        /// </summary>
        private static int restartsWhenFled;
        /// <summary>
        /// Set by V2FallStarts when the fall activator fires, and reset at the start of Splatter.
        /// </summary>
        public static bool FallStarted;

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        static void Start(V2 __instance)
        {
            ModLog.Guard("V2 appears", () =>
            {
                var voice = VoiceOf(__instance);
                if (voice == null)
                    return;

                appearedAt[__instance] = Time.time;

                // The moment name keys the SpecialMoments flags, which OnSceneLoaded clears.
                var moment = __instance.secondEncounter ? "V2 4-4" : "V2 1-4";
                if (SpecialMoments.FirstTime(moment))
                {
                    Clue(__instance, $"appears (intro {__instance.intro}, long intro {__instance.longIntro})");
                    if (SpecialMoments.Happened("V2 4-4 cutscene"))
                        voice.SkipSpawnLine("its opening cutscene already said the intro");
                    else if (!__instance.secondEncounter)
                        voice.DelaySpawnLine(WindowBreakDelay);
                }
                else
                {
                    // Example: V2 flees with restarts at 2. If it reappears with restarts still 2,
                    // it says "Phase2" once. A later return, or one after a restart, says
                    // "Respawn". Because && short-circuits, the "phase 2" flag is only used up
                    // when the first two conditions hold.
                    bool noRestarts = MonoSingleton<StatsManager>.Instance.restarts == restartsWhenFled;
                    var variant = SpecialMoments.Happened(moment + " fled") && noRestarts
                                  && SpecialMoments.FirstTime(moment + " phase 2")
                                      ? "Phase2"
                                      : "Respawn";
                    voice.SpawnAs(variant);
                    Clue(__instance, $"appears again (intro {__instance.intro}, long intro {__instance.longIntro}): says {variant}");
                }
            });
        }

        [HarmonyPostfix]
        [HarmonyPatch("KnockedOut")]
        static void KnockedOut(V2 __instance, string triggerName)
        {
            ModLog.Guard("V2 knocked out", () =>
            {
                bool beaten = dead(__instance);
                appearedAt.TryGetValue(__instance, out float appeared);
                float since = Time.time - appeared;
                Clue(__instance, $"knocked out ({triggerName}, beaten {beaten}, {since:0.0} s after appearing)");

                var voice = VoiceOf(__instance);
                if (voice == null)
                    return;

                // Chatter stays off while V2 is down; Undie turns it back on.
                voice.ChatterOff = true;
                // Knocked out but not dead: chatter is muted and no line plays.
                if (!beaten)
                    return;

                if (__instance.secondEncounter)
                {
                    // Marks the 4-4 win, which keeps V2CutsceneStarts.Activated logging
                    // activations afterwards.
                    SpecialMoments.FirstTime("V2 4-4 beaten");
                    voice.Say("Defeated");
                    // The coroutine runs on Plugin.Instance rather than on V2's own object.
                    Plugin.Instance.StartCoroutine(Splatter(voice, __instance.transform.position));
                }
                else
                {
                    voice.Say(since <= SpeedrunTime ? "Death" : "Defeated");
                }
            });
        }

        
        /// <summary>
        /// Polls once per frame for at most SplatterWatch seconds. The first of three signals ends
        /// the wait: FallStarted, the activator turning on when it was off at the start, or
        /// SplatterDelay seconds after player movement turned off.
        /// </summary>
        private static IEnumerator Splatter(EnemyVoice voice, Vector3 at)
        {
            var player = NewMovement.Instance;

            // Passing true includes inactive objects, since the activator may stay off until the
            // fall.
            var fallActivator = UnityEngine.Object.FindObjectsOfType<Transform>(true)
                .FirstOrDefault(t => t.name == FallActivator)?.gameObject;
            // Recording the starting state means an activator that was already on does not count
            // as switching on.
            bool fallWasOn = fallActivator != null && fallActivator.activeInHierarchy;
            // Cleared so that a flag left over from an earlier fall is not read as this one.
            FallStarted = false;

            float giveUp = Time.time + SplatterWatch;
            // -1 means movement has not been seen off yet. Example: movement goes off at t=10, so
            // with no other signal the fall is taken at t=13.
            float movementOffAt = -1f;
            string why = null;
            while (why == null && Time.time < giveUp)
            {
                if (FallStarted)
                    why = $"'{FallActivator}' activates";
                else if (fallActivator != null && fallActivator.activeInHierarchy && !fallWasOn)
                    why = $"'{FallActivator}' switches on";
                else if (movementOffAt < 0f && player != null && !player.activated)
                {
                    movementOffAt = Time.time;
                    Note(voice, "Clue", "player movement off");
                }
                else if (movementOffAt >= 0f && Time.time - movementOffAt >= SplatterDelay)
                    why = $"{SplatterDelay} s after player movement off ('{FallActivator}' not seen)";

                // Yields only while still waiting, so the loop ends in the same frame a reason is
                // found.
                if (why == null)
                    yield return null;
            }
            if (why == null)
            {
                Note(voice, "Death", $"skipped: V2's fall wasn't seen within {SplatterWatch} s of it being beaten");
                yield break;
            }

            Note(voice, "Clue", $"V2 falls: {why}");

            EnemyVoice scream = null;
            ModLog.Guard("V2 splattered", () =>
            {
                // The scream's object is placed at the player, or at V2's last position when there
                // is no player.
                var body = new GameObject("UltraVox V2 splatter");
                body.transform.position = player != null ? player.transform.position : at;

                scream = EnemyVoice.ForStandIn(body, "V2Second");
                scream.Say("Death", true, false, true);
            });
            // scream stays null if the guarded block failed, so there is nothing to wait for or
            // destroy.
            if (scream == null)
                yield break;

            yield return new WaitForSeconds(ScreamLength);

            // Checked again because the object may have been destroyed during the wait.
            if (scream != null)
            {
                scream.StopTalking("V2 hits the ground");
                UnityEngine.Object.Destroy(scream.gameObject);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("BeginEscape")]
        static void BeginEscape(V2 __instance)
        {
            ModLog.Guard("V2 escapes", () =>
            {
                Clue(__instance, "begins escape");
                var voice = VoiceOf(__instance);
                if (voice == null)
                    return;

                voice.ChatterOff = true;
                SpecialMoments.FirstTime(__instance.secondEncounter ? "V2 4-4 fled" : "V2 1-4 fled");
                // Saved so Start can tell whether a restart happened before V2 returned.
                restartsWhenFled = MonoSingleton<StatsManager>.Instance.restarts;
                voice.SayAfter("Fleeing", 0f);
            });
        }

        [HarmonyPostfix]
        [HarmonyPatch("Undie")]
        static void Undie(V2 __instance)
        {
            ModLog.Guard("V2 gets up", () =>
            {
                Clue(__instance, "gets back up");
                var voice = VoiceOf(__instance);
                if (voice != null)
                    voice.ChatterOff = false;
            });
        }

        /// <summary>
        /// Returns null when V2 has no EnemyIdentifier, and every caller checks for that.
        /// </summary>
        private static EnemyVoice VoiceOf(V2 v2)
        {
            var enemy = v2.GetComponent<EnemyIdentifier>();
            return enemy != null ? EnemyVoice.For(enemy) : null;
        }

        private static void Clue(V2 v2, string what)
        {
            VoiceOf(v2)?.Report("Clue", what);
        }

        /// <summary>
        /// Report with a null check, used by Splatter.
        /// </summary>
        private static void Note(EnemyVoice voice, string evt, string what)
        {
            if (voice != null)
                voice.Report(evt, what);
        }
    }

    /// <summary>
    /// One of several postfixes on ObjectActivator.Activate(bool). This one only raises FallStarted
    /// for the named activator in 4-4.
    /// </summary>
    [HarmonyPatch(typeof(ObjectActivator), "Activate", new[] { typeof(bool) })]
    static class V2FallStarts
    {
        static void Postfix(ObjectActivator __instance)
        {
            ModLog.Guard("V2 fall", () =>
            {
                if (VoiceBank.CurrentLevel != "4-4")
                    return;

                if (__instance.name == V2Moments.FallActivator)
                    V2Moments.FallStarted = true;
            });
        }
    }

    static class V2CutsceneStarts
    {
        /// <summary>
        /// True in 4-4 until the real V2's Start has set "V2 4-4".
        /// </summary>
        private static bool Waiting =>
            VoiceBank.CurrentLevel == "4-4" && !SpecialMoments.Happened("V2 4-4");

        /// <summary>
        /// Gives only the parent and own name; a child B of A yields "A/B", and deeper ancestors
        /// are left out.
        /// </summary>
        private static string Path(Transform t)
        {
            return t.parent != null ? t.parent.name + "/" + t.name : t.name;
        }

        [HarmonyPatch(typeof(CutsceneSkip), "Start")]
        static class SkipPrompt
        {
            static void Postfix(CutsceneSkip __instance)
            {
                ModLog.Guard("V2 cutscene", () =>
                {
                    // FirstTime limits the intro to once per scene load, even if several skip
                    // prompts start.
                    if (!Waiting || !SpecialMoments.FirstTime("V2 4-4 cutscene"))
                        return;

                    var voice = EnemyVoice.ForStandIn(__instance.gameObject, "V2Second");
                    voice.Report("Clue", $"cutscene '{Path(__instance.transform)}' starts");
                    voice.Say("Spawn");
                });
            }
        }

        [HarmonyPatch(typeof(CutsceneSkip), "LateUpdate")]
        static class Skipped
        {
            private static readonly AccessTools.FieldRef<CutsceneSkip, bool> waiting =
                AccessTools.FieldRefAccess<CutsceneSkip, bool>("waitingForInput");

            /// <summary>
            /// Harmony passes __state from Prefix to Postfix. Here it holds whether the prompt was
            /// waiting for input before this LateUpdate.
            /// </summary>
            static void Prefix(CutsceneSkip __instance, out bool __state)
            {
                __state = waiting(__instance);
            }

            static void Postfix(CutsceneSkip __instance, bool __state)
            {
                ModLog.Guard("V2 cutscene skipped", () =>
                {
                    // Only a change from waiting to not waiting within this LateUpdate counts as a
                    // skip.
                    if (!__state || waiting(__instance))
                        return;

                    var voice = __instance.GetComponent<EnemyVoice>();
                    // Only a V2Second voice on this skip object, as SkipPrompt creates, is
                    // interrupted.
                    if (voice == null || voice.EnemyName != "V2Second")
                        return;

                    voice.StopTalking("cutscene skipped");
                    voice.Say("Chatter");
                });
            }
        }

        [HarmonyPatch(typeof(ObjectActivator), "Activate", new[] { typeof(bool) })]
        static class Activated
        {
            static void Postfix(ObjectActivator __instance)
            {
                ModLog.Guard("V2 cutscene clues", () =>
                {
                    bool afterBeaten = VoiceBank.CurrentLevel == "4-4" && SpecialMoments.Happened("V2 4-4 beaten");
                    // Logs only while V2 is awaited or after the 4-4 win, and only when
                    // voice-event logging is on.
                    if ((Waiting || afterBeaten) && Plugin.LogVoiceEvents.Value)
                        Plugin.Log.LogInfo($"{Time.timeSinceLevelLoad,6:0.0}s  Clue: 4-4 activates '{Path(__instance.transform)}'");
                });
            }
        }
    }
}
