using HarmonyLib;
using UnityEngine;

namespace UltraVox
{
    /// <summary>
    /// Queues an enemy's spawn line.
    /// Postfix only, so it never interferes with where the game is placing the enemy.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), "Start")]
    static class SpawnHook
    {
        /// <summary>
        /// Runs after EnemyIdentifier.Start has finished its own setup.
        /// </summary>
        static void Postfix(EnemyIdentifier __instance)
        {
            ModLog.Guard("Spawn", () => EnemyVoice.For(__instance).QueueSpawnLine());
        }
    }

    /// <summary>
    /// Voices an enemy's death, once: the prefix notes whether it was already dead.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), "Death", new System.Type[] { typeof(bool) })]
    static class DeathHook
    {
        // Death can be called again on an enemy that is already dead. Recording the state first
        // lets the postfix see the real transition.
        static void Prefix(EnemyIdentifier __instance, out bool __state)
        {
            __state = __instance.dead;
        }

        static void Postfix(EnemyIdentifier __instance, bool __state)
        {
            ModLog.Guard("Death", () =>
            {
                // Only a living-to-dead change counts, so each enemy gets one death line.
                if (!__state && __instance.dead)
                {
                    EnemyVoice.For(__instance).OnDeath();
                    if (EarthmoverMoments.InLevel)
                        EarthmoverMoments.EnemyDied(__instance);
                }
            });
        }
    }

    /// <summary>
    /// A Guttertank that punches its way in on spawn keeps quiet for its first 4 seconds.
    /// </summary>
    [HarmonyPatch(typeof(Guttertank), "Start")]
    static class GuttertankWallBreakHook
    {
        /// <summary>
        /// A prefix, so the mute is in place before this Start runs. No EnemyIdentifier on the same
        /// object means no mute.
        /// </summary>
        static void Prefix(Guttertank __instance)
        {
            ModLog.Guard("Guttertank wall break", () =>
            {
                var eid = __instance.GetComponent<EnemyIdentifier>();
                if (__instance.punchOnSpawn && eid != null)
                    EnemyVoice.For(eid).Mute(4f);
            });
        }
    }

    /// <summary>
    /// A Sentry that has lost sight of its target for a moment says so.
    /// Only while it is alive, grounded, not limp and has a target; a line at most
    /// every few seconds.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "Update")]
    static class TurretSightLostHook
    {
        /// <summary>
        /// Sight must stay lost this many seconds before a line.
        /// </summary>
        const float LostFor = 1f;
        /// <summary>
        /// Minimum seconds between two sight-lost lines from one turret.
        /// </summary>
        const float Cooldown = 3f;

        /// <summary>
        /// Saw is true once the target was seen. LostAt is -1 while sight is not lost.
        /// </summary>
        class Sight { public bool Saw; public float LostAt = -1; public float NextLine; public EnemyIdentifier Eid; }
        /// <summary>
        /// Entries don't keep a turret alive and vanish with it, so nothing needs clearing between
        /// scenes.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Turret, Sight> sights =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Turret, Sight>();
        /// <summary>
        /// Accessors are built once, so the reflection cost isn't paid every frame.
        /// </summary>
        static readonly System.Func<Turret, bool> hasVision =
            AccessTools.MethodDelegate<System.Func<Turret, bool>>(AccessTools.PropertyGetter(typeof(Turret), "hasVision"));
        static readonly AccessTools.FieldRef<Turret, Enemy> mach = AccessTools.FieldRefAccess<Turret, Enemy>("mach");

        static void Postfix(Turret __instance)
        {
            ModLog.Guard("Turret.Update", () =>
            {
                var sight = sights.GetOrCreateValue(__instance);
                var enemy = mach(__instance);
                if (sight.Eid == null)
                    sight.Eid = __instance.GetComponent<EnemyIdentifier>();   // cached: Update fires every frame
                var eid = sight.Eid;
                if (eid == null || eid.dead || eid.target == null || enemy == null
                    || !enemy.grounded || enemy.limp)
                {
                    // Any invalid state disarms the turret. It has to see the target again before
                    // a loss can be reported.
                    sight.Saw = false;
                    sight.LostAt = -1f;
                    return;
                }
                if (hasVision(__instance)) { sight.Saw = true; sight.LostAt = -1f; return; }
                // Saw is cleared after each report, so each loss of sight gives at most one line.
                if (!sight.Saw) return;  // never saw the target, or already reported
                if (sight.LostAt < 0) { sight.LostAt = Time.time; return; }  // first frame without sight
                // Example: vision lost at t=10.0 gives a line on the first frame at or after 11.0.
                // The next line can come no sooner than 14.0.
                if (Time.time - sight.LostAt >= LostFor)
                {
                    sight.Saw = false;
                    // Saw is cleared even when the cooldown blocks the line. That loss is dropped,
                    // not delayed.
                    if (Time.time >= sight.NextLine)
                    {
                        sight.NextLine = Time.time + Cooldown;
                        EnemyVoice.For(eid).Say("SightLost", false, false, false, true);
                    }
                }
            });
        }
    }
}
