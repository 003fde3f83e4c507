using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraVox;

/// <summary>
/// The Earthmover voices the level's alerts and its self destruction in 7-4.
/// A stand-in object with its own voicer carries the lines, and the centaur's
/// screeches are turned down once it loads.
/// </summary>
internal class EarthmoverMoments : MonoBehaviour
{
    /// <summary>
    /// Multiplies each screech source's current volume, so a volume of 1.0 becomes 0.63.
    /// </summary>
    private const float ScreechVolume = 0.63f;
    private const string EarthmoverLoads = "Centaur Full";
    private const string Interrupted = "Interrupted";
    private const string Exploding = "Exploding";
    private const string ExplosionTrigger = "CountdownEnd";

    /// <summary>
    /// Set only when a 7-4 scene loads; InLevel also checks the current level name, so an instance
    /// left over from an earlier load does not count outside 7-4.
    /// </summary>
    private static EarthmoverMoments instance;

    // what the level's activators are
    private static readonly Dictionary<string, string> Triggers = new()
    {
        ["Centaur Full"] = "Detected",
        ["FakeExplosionSpawner"] = "Interrupted",
        ["EntryTrigger"] = "InteriorBreach",
        ["Forcefield/Deactivator"] = "ShieldDown",
        ["BrainFightTrigger"] = "CoreBattle",
        ["EscapeFightStart"] = "SecurityTeam",
    };

    // the lines that wait a moment after their trigger
    private static readonly Dictionary<string, float> Delays = new()
    {
        ["Detected"] = 1f,
        ["Interrupted"] = 2f,
    };
    /// <summary>
    /// Matched against clip names, not object names.
    /// </summary>
    private static readonly HashSet<string> Screeches = new()
    {
        "CentaurSpotted", "CentaurHurt"
    };

    private EnemyVoice voice;
    private readonly Queue<string> pending = new();

    public static bool InLevel => instance != null && VoiceBank.CurrentLevel == "7-4";

    public static void OnSceneLoaded()
    {
        if (VoiceBank.CurrentLevel != "7-4") return;
        instance = new GameObject("UltraVox Earthmover").AddComponent<EarthmoverMoments>();
    }

    void Awake()
    {
        voice = EnemyVoice.ForStandIn(gameObject, "Centaur");
    }

    /// <summary>Speak the voiced line for a level event, unless it was already played.</summary>
    public static void Moment(string line, string what)
    {
        // The key is "Earthmover " plus the line, so FirstTime decides per line, and a refused
        // line is neither reported nor queued.
        if (!InLevel || !SpecialMoments.FirstTime("Earthmover " + line)) return;
        instance.voice.Report(line, what);
        // With Delays, "Detected" goes through SpeakAfter and reaches Speak one second later;
        // lines without an entry go straight to Speak.
        if (Delays.TryGetValue(line, out float delay))
            instance.StartCoroutine(instance.SpeakAfter(delay, line));
        else
            instance.Speak(line);
    }

    IEnumerator SpeakAfter(float delay, string line)
    {
        yield return new WaitForSeconds(delay);
        // The coroutine runs outside the Harmony postfixes, so it wraps Speak in its own
        // ModLog.Guard.
        ModLog.Guard("Earthmover", () => Speak(line));
    }

    private void TurnDownScreeches()
    {
        foreach (AudioSource source in FindObjectsOfType<AudioSource>(true))
        {
            if (source.clip != null && Screeches.Contains(source.clip.name))
            {
                // Scaling compounds if repeated, which is why TriggerFired reaches this only under
                // the "Earthmover screech" FirstTime key.
                source.volume *= ScreechVolume;
                voice.Report("Clue", $"turned down {source.clip.name} on '{PathOf(source.transform)}'");
            }
        }
    }

    // the interruption and the explosion cut in; all else waits its turn
    private void Speak(string line)
    {
        if (line == Interrupted || line == Exploding)
        {
            // Dropping queued lines keeps older alerts from following the urgent one once it ends.
            pending.Clear();
            voice.Say(line, true);
        }
        else pending.Enqueue(line);
    }

    public static void TriggerFired(ObjectActivator trigger)
    {
        string path = PathOf(trigger.transform);
        if (Plugin.LogVoiceEvents.Value) instance.voice.Report("Clue", $"7-4 activates '{path}'");
        if (trigger.name == EarthmoverLoads && SpecialMoments.FirstTime("Earthmover screech"))
            instance.TurnDownScreeches();
        // The parent/name path is tried before the bare name, so "Deactivator" under "Forcefield"
        // matches "Forcefield/Deactivator" and gives "ShieldDown". The explosion trigger is
        // handled only when neither lookup matched.
        if (Triggers.TryGetValue(path, out string line) || Triggers.TryGetValue(trigger.name, out line)) Moment(line, $"'{path}' activates");
        else if (trigger.name == ExplosionTrigger)
        {
            instance.pending.Clear();
            instance.voice.StopTalking("the Earthmover explodes");
        }
    }

    /// <summary>The Earthmover's brain dying sets off the self-destruct line.</summary>
    public static void EnemyDied(EnemyIdentifier eid)
    {
        // Identified by the Centaur type together with the exact object name "Brain"; Moment still
        // checks InLevel.
        if (eid.enemyType == EnemyType.Centaur && eid.name == "Brain")
            Moment("SelfDestruct", "the brain dies");
    }

    /// <summary>The countdown being set.</summary>
    public static void CountdownSet(Countdown timer, float seconds)
    {
        if (Plugin.LogVoiceEvents.Value)
            instance.voice.Report("Clue", $"countdown '{PathOf(timer.transform)}' set to {seconds:0.00} s");
        // Only a timer named exactly "Countdown" sets off the Exploding line; other timers are
        // just logged.
        if (timer.name == "Countdown") Moment(Exploding, $"the countdown is set to {seconds:0.00} s");
    }

    void Update()
    {
        ModLog.Guard("Earthmover", () =>
        {
            // At most one queued line starts per frame, and only after the current one finishes,
            // so lines play in the order they arrived.
            if (pending.Count > 0 && !voice.IsTalking) voice.Say(pending.Dequeue(), true);
        });
    }

    /// <summary>
    /// Takes just one parent level: object C under B under A gives "B/C", which is the form the
    /// Triggers keys use.
    /// </summary>
    public static string PathOf(Transform t)
        => t.parent != null ? t.parent.name + "/" + t.name : t.name;
}

[HarmonyPatch(typeof(ObjectActivator), nameof(ObjectActivator.Activate), typeof(bool))]
internal static class EarthmoverTriggers
{
    static void Postfix(ObjectActivator __instance)
    {
        ModLog.Guard("Earthmover trigger", () =>
        {
            if (EarthmoverMoments.InLevel) EarthmoverMoments.TriggerFired(__instance);
        });
    }
}

[HarmonyPatch(typeof(HookPoint), nameof(HookPoint.SwitchPulled))]
internal static class EarthmoverSwitchPulled
{
    static void Postfix(HookPoint __instance)
    {
        ModLog.Guard("Earthmover switch", () =>
            EarthmoverMoments.Moment("BloodTanks", $"switch hookpoint '{EarthmoverMoments.PathOf(__instance.transform)}' pulled"));
    }
}

/// <summary>Enemies appearing inside "SecuritySystem".</summary>
[HarmonyPatch(typeof(EnemyIdentifier), "Start")]
internal static class EarthmoverSecuritySystem
{
    static void Postfix(EnemyIdentifier __instance)
    {
        ModLog.Guard("Earthmover security system", () =>
        {
            if (!EarthmoverMoments.InLevel) return;
            // Walks every ancestor, so an enemy nested at any depth under "SecuritySystem" counts,
            // and the first match ends the search.
            for (Transform p = __instance.transform.parent; p != null; p = p.parent)
                if (p.name == "SecuritySystem")
                {
                    EarthmoverMoments.Moment("SecuritySystem", $"'{__instance.name}' appears");
                    return;
                }
        });
    }
}

[HarmonyPatch(typeof(Countdown), nameof(Countdown.ChangeTime))]
internal static class EarthmoverCountdownSet
{
    static void Postfix(Countdown __instance, float newTime)
    {
        ModLog.Guard("Earthmover countdown", () =>
        {
            if (EarthmoverMoments.InLevel)
                EarthmoverMoments.CountdownSet(__instance, newTime);
        });
    }
}
