using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraVox
{
    /// <summary>
    /// Voice events whose trigger is a method on the enemy (attack started, enraged, parried, ...).
    ///
    /// Each is one table line instead of a patch class: the method must return void, and the
    /// object it runs on must be, or contain, the EnemyIdentifier; everything else is optional.
    ///
    /// Two rules keep these safe:
    ///   * they are patched after the attribute patches (Plugin.Awake);
    ///   * the postfix does NOTHING unless the enemy has a line for that event, so an enemy
    ///     without one behaves exactly as in the unmodded game.
    /// </summary>
    static class EventHooks
    {
        /// <summary>
        /// One table row. Defaults mean: speak at once, always, with no extra condition and no flag
        /// to watch.
        /// </summary>
        private class Hook
        {
            public Type Type;
            public string Method;
            public Type[] Args;             // for overloads
            public string Event;            // the event line id
            public float Chance = 1f;
            public bool Interrupt;
            public Func<Component, bool> When;   // extra condition, read after the call
            public string Became;           // bool field/property: only say when it just became true
            public float Near;              // > 0: hold the line until something is this close
            public float After = -1f;       // >= 0: queue rather than speak at once
            public bool Overlap;
        }

        /// <summary>
        /// Named optional arguments keep each table row short. The defaults (chance 1, near 0,
        /// after -1) mean "speak immediately, every time".
        /// </summary>
        private static Hook H(Type type, string method, string evt, float chance = 1f, bool interrupt = false,
            Func<Component, bool> when = null, Type[] args = null, string became = null, float near = 0f, float after = -1f,
            bool overlap = false)
        {
            return new Hook
            {
                Type = type, Method = method, Event = evt, Chance = chance, Interrupt = interrupt,
                When = when, Args = args, Became = became, Near = near, After = after, Overlap = overlap
            };
        }

        // ----- the table: one line per voice event -----

        const float IdolsAppearing = 1f;  // first 1 s of 7-4: idols appear and pick their targets

        /// <summary>
        /// Rows are resolved once, in Apply. A game method that can't be found switches off only
        /// its own row. If two rows name the same method, the first row wins.
        /// </summary>
        private static readonly Hook[] Table =
        {
            H(typeof(ZombieMelee), "Swing",           "Attack", 0.5f),
            H(typeof(ZombieMelee), "JumpAttack",      "Attack", 0.5f),
            H(typeof(Streetcleaner), "StartFire",     "Burning", 0.75f),
            H(typeof(Streetcleaner), "Dodge",         "Dodging", 0.5f),
            H(typeof(Streetcleaner), "DeflectShot",   "Blocking"),
            H(typeof(StatueBoss), "Throw",            "Throwing", 0.6f),
            H(typeof(StatueBoss), "Stomp",            "Stomping", 0.6f),
            H(typeof(StatueBoss), "Tackle",           "Dashing", 0.6f),
            H(typeof(StatueBoss), "Enrage",           "Enraged", interrupt: true, became: "enraged", overlap: true),
            H(typeof(Mass), "ReadySpear",             "Hookshot"),
            H(typeof(Mindflayer), "MeleeAttack",      "Swipe", 0.75f),
            H(typeof(Mindflayer), "Enrage",           "Enraged", interrupt: true, became: "enraged"),
            H(typeof(Drone), "Enrage",                "Enraged", interrupt: true, became: "isEnraged"),
            H(typeof(Drone), "DodgeLaugh",            "Dodging", 0.75f),
            H(typeof(Stalker), "Countdown",           "Detonate", interrupt: true),
            H(typeof(Sisyphus), "GotParried",         "Parried", interrupt: true),
            H(typeof(Turret), "LodgeFoot",            "Anchor", 0.75f, became: "lodged"),
            H(typeof(Turret), "Shoot",                "Firing", 0.75f, interrupt: true),
            H(typeof(Turret), "Interrupt",            "Interrupted", interrupt: true),
            H(typeof(Turret), "Kick",                 "Kick", interrupt: true),
            H(typeof(Idol), "ChangeTarget",           "Protecting", 0.75f,
                // in 7-4 the idols pick their first targets as they appear - that's not defending
                when: _ => VoiceBank.CurrentLevel != "7-4" || Time.time - EnemyVoice.IdolAppearedAt > IdolsAppearing),

            H(typeof(Ferryman), "GotParried",         "Parried", interrupt: true),
            H(typeof(Ferryman), "LightningBoltWindup", "Lightning"),
            H(typeof(Ferryman), "PhaseChange",        "Phase2", interrupt: true, became: "inPhaseChange"),
            H(typeof(Gutterman), "ShieldBash",        "ShieldBash", 0.6f),
            H(typeof(Gutterman), "ShieldBreak",       "ShieldBreak", interrupt: true),
            H(typeof(Gutterman), "GotParried",        "Parried", interrupt: true),

            H(typeof(Guttertank), "PrepRocket",       "Shoot", 0.75f),
            H(typeof(Guttertank), "Punch",            "Punch", 0.5f),
            H(typeof(Guttertank), "TargetBeenHit",    "PunchHit", interrupt: true),
            H(typeof(Guttertank), "FallImpact",       "Tripped", interrupt: true),
            H(typeof(Guttertank), "PunchStop",        "PunchMiss", 0.75f,
                after: 0.45f,  // the miss line follows the swing
                when: c => !Traverse.Create(c).Field<bool>("punchHit").Value),  // hit → PunchHit instead
            H(typeof(Guttertank), "PlaceMine",        "Landmine", 0.75f),
            H(typeof(Deathcatcher), "Opened",         "Opening"),
            H(typeof(Deathcatcher), "RespawnPuppets", "Reviving"),
            H(typeof(MaliciousFace), "Enrage",        "Enraged", interrupt: true, became: "isEnraged"),

            H(typeof(SwordsMachine), "Combo",         "Combo", 0.6f),
            H(typeof(SwordsMachine), "RunningSwing",  "Lunge", 0.6f),
            H(typeof(SwordsMachine), "SwordThrow",    "ThrowShoot", 0.6f),
            H(typeof(EnemyShotgun), "Fire",           "ThrowShoot", 0.4f),
            H(typeof(SwordsMachine), "Enrage",        "Enraged", interrupt: true, became: "enraged"),
            H(typeof(SwordsMachine), "EndFirstPhase", "Knocked", interrupt: true),
            H(typeof(LeviathanHead), "Roar",          "Battlecry"),
            H(typeof(LeviathanController), "BeginMainPhase", "Phase2", interrupt: true, became: "secondPhase"),
            H(typeof(MirrorReaper), "TeleportNow",    "MirrorEnter", interrupt: true, became: "inMirrorPhase"),

            H(typeof(MinosBoss), "GotParried",        "Parried", interrupt: true),
            H(typeof(MinosBoss), "PhaseChange",       "Phase2", interrupt: true),

            H(typeof(V2), "InstaEnrage",              "StopHitting", 1f, interrupt: true, became: "enraged"),
            H(typeof(V2), "Enrage",                   "Enraged", interrupt: true, became: "enraged", args: Type.EmptyTypes),  // Enrage is overloaded: take the one without parameters
            H(typeof(Geryon), "Stun",                 "Overheat"),
            H(typeof(Geryon), "Update",          "Enraged", interrupt: true, became: "secondPhase"),  // said only when secondPhase turns true
        };

        /// <summary>
        /// Every patched method shares one Prefix and one Postfix. This map is how they find the
        /// row that applies to the method that just ran.
        /// </summary>
        static readonly Dictionary<System.Reflection.MethodBase, Hook> byMethod = new Dictionary<System.Reflection.MethodBase, Hook>();

        public static void Apply(Harmony harmony)
        {
            var prefix = new HarmonyMethod(typeof(EventHooks), nameof(Prefix));
            var postfix = new HarmonyMethod(typeof(EventHooks), nameof(Postfix));
            foreach (var hook in Table)
            {
                System.Reflection.MethodInfo method = null;
                // Without Args, an overloaded method throws AmbiguousMatchException. Catching it
                // means only that row is lost. Type.EmptyTypes picks the overload with no
                // parameters.
                try { method = AccessTools.Method(hook.Type, hook.Method, hook.Args); }
                catch (System.Reflection.AmbiguousMatchException) { }
                if (method == null)
                {
                    Plugin.Log.LogWarning($"Game method {hook.Type.Name}.{hook.Method} not found (or ambiguous); '{hook.Event}' lines for it are off");
                    continue;
                }
                // A second patch on the same method would run the postfix twice for one call.
                if (byMethod.ContainsKey(method)) continue;  // one hook per method is enough
                byMethod[method] = hook;
                // The map entry is added before patching, so the postfix never runs without a row.
                harmony.Patch(method, prefix: prefix, postfix: postfix);
            }
        }

        // a field or property by name - Traverse handles both
        static bool ReadBool(object instance, string name)
        {
            var member = Traverse.Create(instance);
            var field = member.Field(name);
            // If a field and a property share the name, the field is read.
            return (field.FieldExists() ? field : member.Property(name))
                .GetValue<bool>();
        }

        /// <summary>
        /// The flag is read before the original runs. That lets the postfix tell a false-to-true
        /// change from a flag that was already true.
        /// </summary>
        static void Prefix(object __instance, System.Reflection.MethodBase __originalMethod, out bool __state)
        {
            bool before = false;  // state left unset means 'false': if reading the flag throws, the
                                  // postfix still gets a defined value
            ModLog.Guard(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name + " (before)", () =>
            {
                if (byMethod.TryGetValue(__originalMethod, out var hook) && hook.Became != null)
                    before = ReadBool(__instance, hook.Became);
            });
            __state = before;
        }

        static void Postfix(object __instance, System.Reflection.MethodBase __originalMethod, bool __state)
        {
            ModLog.Guard(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name, () =>
            {
                if (!byMethod.TryGetValue(__originalMethod, out var hook)) return;
                if (!(__instance is Component component)) return;

                // state transitions fire once; a patched Update fires every frame
                if (hook.Became != null && __state) return;
                // Rows without Became always count as changed. An Enrage call on an enemy that is
                // already enraged has already returned silently above.
                bool now = hook.Became == null || ReadBool(component, hook.Became);
                // A patched Update with an unchanged flag returns here, before any enemy lookup or
                // report. Otherwise every frame would cost a lookup and add a log entry.
                if (!now && hook.Method == "Update") return;  // an Update that changed nothing is not reported

                // The patched component may sit below or above the EnemyIdentifier, so the parents
                // are searched first and then the children.
                var eid = component.GetComponentInParent<EnemyIdentifier>();
                if (eid == null) eid = component.GetComponentInChildren<EnemyIdentifier>();
                if (eid == null)
                {
                    Plugin.Log.LogWarning($"{__originalMethod.DeclaringType.Name}.{__originalMethod.Name}: no enemy found for '{hook.Event}'");
                    return;
                }
                // A method can still run on an enemy that has died. The dead stay silent.
                if (eid.dead) return;

                // This check comes before any Report. An enemy with no line for the event leaves
                // no trace, not even in the log.
                var voice = EnemyVoice.For(eid);
                // nothing at all for an enemy without a line for this event
                if (!VoiceBank.HasEvent(voice.EnemyName, hook.Event) && !VoiceBank.HasLine(voice.EnemyName, hook.Event))
                    return;

                string tag = hook.Event + $" ({__originalMethod.DeclaringType.Name}.{__originalMethod.Name})";
                // Checks run in order: flag change, condition, chance. A failed chance roll is
                // dropped, not tried again.
                if (!now) { voice.Report(tag, $"skipped: {hook.Became} didn't change"); return; }
                if (hook.When != null && !hook.When(component)) { voice.Report(tag, "skipped: condition not met"); return; }
                // Random.value lies in 0..1 inclusive. Chance 0.75 skips about 1 call in 4, and
                // chance 1 never skips.
                if (UnityEngine.Random.value > hook.Chance)
                {
                    voice.Report(tag, $"skipped by chance ({hook.Chance:P0})");
                    return;
                }
                // Near wins over After. Interrupt and Overlap only affect a line spoken at once.
                if (hook.Near > 0f)
                    voice.SayWhenNear(hook.Event, hook.Near);
                else if (hook.After >= 0f)
                    voice.SayAfter(hook.Event, hook.After);
                else
                    voice.Say(hook.Event, hook.Interrupt, false, hook.Overlap, false);
            });
        }
    }
}
