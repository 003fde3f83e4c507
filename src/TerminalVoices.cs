/*
 * Gives in-game terminals a voice: Harmony patches forward switch-on, switch-off, button clicks,
 * weapon purchases, Cybergrind waves, game-over results and level completion to static methods on
 * one lazily created component. Switching a terminal on picks a speaker, a tab map and a greeting
 * event, then leaves the greeting pending. Update plays it after BootDelay, waiting up to
 * BootLineWait more for its clips to load. While a terminal stays current, Update counts time
 * spent at its screen and says an idle line every IdleSeconds. The finished level's result is kept
 * in a static field so a later shop greeting can use it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltraVox
{
    // Gives the shop and sandbox terminals a voice: a greeting when one switches on,
    // and lines for tabs, purchases, Cybergrind waves, its results and idling.
    class TerminalVoices : MonoBehaviour
    {
        /// <summary>
        /// Voice bank enemy names under which the two terminals' clips are requested and looked up.
        /// </summary>
        const string ShopVoice = "ShopTerminal";
        const string ConfigVoice = "ConfigTerminal";
        /// <summary>
        /// Compared with VoiceBank.CurrentLevel, which strips a leading "Level " from the scene
        /// name.
        /// </summary>
        const string Cybergrind = "Endless";
        const string Sandbox = "uk_construct";
        /// <summary>
        /// The rankScore that LevelFinished treats as a P rank; without cheats, any other score
        /// leaves levelResult null.
        /// </summary>
        const int PRankScore = 12;
        /// <summary>
        /// These are seconds of Time.time. A greeting starts BootDelay after switch-on and is
        /// dropped if its clips haven't loaded BootLineWait after that.
        /// </summary>
        const float GreetAgainAfter = 20f;
        const float BootDelay = 0.5f;
        const float BootLineWait = 5f;
        /// <summary>
        /// Time at the screen with no click and no speech before an idle line; the count restarts
        /// after each idle line.
        /// </summary>
        const float IdleSeconds = 20f;

        // On this level a terminal whose up doesn't point down greets with the flipped line.
        const string FlippedBoot = "5-3";
        // Set when a level finishes, read by the shop terminal's greeting.
        static string levelResult;

        static TerminalVoices instance;
        /// <summary>
        /// Creates the GameObject and component on first use; SwitchedOff and InUse read the field
        /// instead, so they never create it.
        /// </summary>
        static TerminalVoices Instance
        {
            get
            {
                if (instance == null)
                    instance = new GameObject("UltraVox Terminals").AddComponent<TerminalVoices>();
                return instance;
            }
        }

        /// <summary>
        /// Terminals with these GameObject names use the config voice; any other terminal talks
        /// only if a ShopCategory sits somewhere below it.
        /// </summary>
        static readonly HashSet<string> ConfigZones = new HashSet<string> { "Sandbox Shop", "Cybergrind Shop" };
        /// <summary>
        /// Keyed by the clicked button's GameObject name; the value is the event said when that tab
        /// button is clicked without failure.
        /// </summary>
        static readonly Dictionary<string, string> ShopTabs = new Dictionary<string, string>
        {
            { "WeaponsButton", "Shop" },
            { "EnemiesButton", "Enemies" }
        };
        static readonly Dictionary<string, string> ConfigTabs = new Dictionary<string, string>
        {
            { "Themes Button", "Patterns" },
            { "Music Button", "Music" }
        };
        /// <summary>
        /// Both speakers sit on child objects made in Awake; voice points to the one belonging to
        /// current, and tabs to its button map.
        /// </summary>
        EnemyVoice shop;
        EnemyVoice config;
        ShopZone current;
        EnemyVoice voice;
        Dictionary<string, string> tabs;

        /// <summary>
        /// Greeting event waiting for Update, null when none is due; bootStartsAt and bootGivesUpAt
        /// bound when it may play.
        /// </summary>
        string pendingBoot;
        float bootStartsAt;
        float bootGivesUpAt;
        /// <summary>
        /// Idle time counts from here; it is reset on switch-on, on each counted click and on every
        /// frame the player isn't at the screen.
        /// </summary>
        float idleFrom;
        GameObject lastClicked;
        int lastClickFrame;
        int wavesStarted;
        /// <summary>
        /// Once set, CybergrindResultsShown says nothing more for the life of this component.
        /// </summary>
        bool saidDeath;

        // Where "at the screen" is detected from.
        static readonly AccessTools.FieldRef<ScreenZone, bool> AtScreen = AccessTools.FieldRefAccess<ScreenZone, bool>("touchMode");

        // When each terminal last switched off, so switching it straight back on doesn't greet again.
        readonly Dictionary<ShopZone, float> switchedOffAt = new Dictionary<ShopZone, float>();

        /// <summary>
        /// Runs when Instance adds the component, so both speakers exist before any Boot call uses
        /// them.
        /// </summary>
        void Awake()
        {
            shop = EnemyVoice.ForStandIn(Child("Shop terminal"), ShopVoice);
            config = EnemyVoice.ForStandIn(Child("Config terminal"), ConfigVoice);
        }

        /// <summary>
        /// Parented without keeping world position, so each child sits at this object's position,
        /// which Boot moves to the terminal.
        /// </summary>
        GameObject Child(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go;
        }

        /// <summary>
        /// Starts loading early: the shop voice in Cybergrind or when the scene has any ShopZone,
        /// inactive ones included, and the config voice in Cybergrind and the sandbox. Request
        /// ignores repeats.
        /// </summary>
        public static void OnSceneLoaded()
        {
            string level = VoiceBank.CurrentLevel;
            if (level == Cybergrind || Object.FindObjectsOfType<ShopZone>(true).Length > 0)
                VoiceBank.Request(ShopVoice);
            if (level == Cybergrind || level == Sandbox)
                VoiceBank.Request(ConfigVoice);
        }

        /// <summary>
        /// Config names are checked first, so a named config terminal uses the config voice even if
        /// it also has shop categories. The greeting event is evaluated here, from the level and
        /// levelResult at switch-on.
        /// </summary>
        public static void SwitchedOn(ShopZone zone)
        {
            if (ConfigZones.Contains(zone.name))
                Instance.Boot(zone, Instance.config, ConfigTabs, ConfigBootEvent());
            else if (zone.GetComponentInChildren<ShopCategory>(true) != null)
                Instance.Boot(zone, Instance.shop, ShopTabs, ShopBootEvent(zone));
            else if (Plugin.LogVoiceEvents.Value)
                Plugin.Log.LogInfo("Clue: terminal '" + EarthmoverMoments.PathOf(zone.transform) + "' switches on, but isn't one that talks");
        }

        /// <summary>
        /// Makes zone current and drops any older pending greeting before the re-greet check.
        /// Moving this object also moves both speaker children to the terminal.
        /// </summary>
        void Boot(ShopZone zone, EnemyVoice speaker, Dictionary<string, string> zoneTabs, string evt)
        {
            current = zone;
            voice = speaker;
            tabs = zoneTabs;
            pendingBoot = null;
            idleFrom = Time.time;
            transform.position = zone.transform.position;

            voice.Report("Clue", string.Format("terminal '{0}' switches on: {1} (up {2:0.00})", EarthmoverMoments.PathOf(zone.transform), evt, zone.transform.up.y));

            float offAt;
            // Example: off at 100 s and on at 112 s gives 12 < 20, so there is no greeting; on at
            // 121 s greets.
            if (switchedOffAt.TryGetValue(zone, out offAt) && Time.time - offAt < GreetAgainAfter)
            {
                voice.Report(evt, "skipped: this terminal only just switched off");
                return;
            }

            // Example: switching on at 10 s gives a start at 10.5 s and a give-up time of 15.5 s.
            pendingBoot = evt;
            bootStartsAt = Time.time + BootDelay;
            bootGivesUpAt = bootStartsAt + BootLineWait;
            // Only a shop greeting outside Cybergrind and the sandbox uses up levelResult, so a
            // special result greets once; the event was already chosen before this call.
            if (voice == shop && VoiceBank.CurrentLevel != Cybergrind && VoiceBank.CurrentLevel != Sandbox)
                levelResult = null;
        }

        // A level's own boot line comes first; after that the shop greets with the
        // result of the level just finished, if it was special.
        static string ShopBootEvent(ShopZone zone)
        {
            string level = VoiceBank.CurrentLevel;
            // For example, up.y of 1 gives Flipped, while -1 falls through to the other checks.
            if (level == FlippedBoot && zone.transform.up.y > -0.5f)
                return "Flipped";
            // Boot@level lines come first until each one has played this level.
            if (VoiceBank.HasUnplayedLevelLine(ShopVoice, "Boot"))
                return "Boot";
            if (level == Cybergrind)
                return "Cybergrind";
            // The sandbox ignores the result; elsewhere it is Cheats or Prank from LevelFinished,
            // else the plain Boot.
            return level != Sandbox && levelResult != null ? levelResult : "Boot";
        }

        static string ConfigBootEvent()
        {
            return VoiceBank.CurrentLevel == Cybergrind ? "Cybergrind" : "Sandbox";
        }

        /// <summary>Remembers whether the finished level was played with cheats or got a P rank.</summary>
        public static void LevelFinished(StatsManager stats)
        {
            AssistController assist = MonoSingleton<AssistController>.Instance;
            // Cheats take precedence over rank: a P rank with cheats gives Cheats, and any other
            // score without cheats clears the result to null.
            levelResult = assist != null && assist.cheatsEnabled ? "Cheats" : stats.rankScore == PRankScore ? "Prank" : null;
            if (Plugin.LogVoiceEvents.Value)
                Plugin.Log.LogInfo(string.Format("Clue: level finished, rank score {0}, next terminal says: {1}", stats.rankScore, levelResult ?? "nothing special"));
        }

        /// <summary>
        /// Records the time for every terminal that goes off. Clearing current stops both the
        /// pending greeting and idle lines for it.
        /// </summary>
        public static void SwitchedOff(ShopZone zone)
        {
            if (instance == null) return;
            instance.switchedOffAt[zone] = Time.time;
            if (instance.current == zone)
            {
                instance.current = null;
                instance.pendingBoot = null;
            }
        }

        /// <summary>
        /// True only for parts under the current terminal, so clicks and purchases elsewhere are
        /// ignored.
        /// </summary>
        static bool InUse(Component screenPart)
        {
            return instance != null && instance.current != null && screenPart.GetComponentInParent<ShopZone>() == instance.current;
        }

        /// <summary>
        /// Every counted click resets idle time and is logged, failed ones too; only an unfailed
        /// click on a mapped tab button speaks.
        /// </summary>
        public static void ButtonClicked(Component button, bool failed)
        {
            if (!InUse(button))
                return;
            // The same button reported twice in one frame counts once.
            if (button.gameObject == instance.lastClicked && Time.frameCount == instance.lastClickFrame)
                return;
            instance.lastClicked = button.gameObject;
            instance.lastClickFrame = Time.frameCount;

            instance.idleFrom = Time.time;
            instance.voice.Report("Clue", "button '" + EarthmoverMoments.PathOf(button.transform) + "' clicked" + (failed ? " (failed)" : ""));

            string evt;
            if (!failed && instance.tabs.TryGetValue(button.name, out evt))
                instance.voice.Say(evt, false);
        }

        public static void WeaponBought(VariationInfo weapon)
        {
            // InUse already proved instance exists, so Instance only returns it. The shop speaker
            // is used even when a config terminal is current.
            if (InUse(weapon))
                Instance.shop.Say("Purchase", true);
        }

        /// <summary>The first wave is left to the boot's "Cybergrind" line.</summary>
        public static void WaveStarted()
        {
            // Post-increment compares the old count: the first call sees 0 and stays silent, and
            // later calls speak.
            if (Instance.wavesStarted++ > 0)
                Instance.shop.Say("Wave", false);
        }

        /// <summary>Said once, on the game-over results screen.</summary>
        public static void CybergrindResultsShown()
        {
            // Instance creates the component if needed, so the next lines can use the field
            // directly.
            if (Instance.saidDeath) return;
            instance.saidDeath = true;
            instance.shop.SayOutsideGame("CyberDeath", true);
        }

        void Update()
        {
            // A return inside this delegate ends only this frame's work.
            ModLog.Guard("Terminals", delegate
            {
                // A pending greeting blocks idle checks. Each frame it waits for BootDelay, then
                // for the speaker's clips until bootGivesUpAt, then tries to speak.
                if (pendingBoot != null)
                {
                    if (Time.time < bootStartsAt)
                        return;
                    if (!VoiceBank.IsLoaded(voice.EnemyName) && Time.time < bootGivesUpAt)
                        return;
                    // Stays pending while Say returns false, so it is retried every frame until it
                    // succeeds or the give-up time passes.
                    if (voice.Say(pendingBoot, true, true))
                        pendingBoot = null;
                    else if (Time.time >= bootGivesUpAt)
                    {
                        voice.Report(pendingBoot, "skipped: line still loading");
                        pendingBoot = null;
                    }
                    return;
                }

                if (current == null)
                    return;

                // Counts only while touchMode is set on the terminal, the speaker is silent and no
                // left click starts this frame. Example: 20 s like this gives one idle line, then
                // the count restarts.
                bool atScreen = AtScreen(current) && !voice.IsTalking && !Input.GetMouseButtonDown(0);
                if (!atScreen)
                    idleFrom = Time.time;
                else if (Time.time - idleFrom >= IdleSeconds)
                {
                    idleFrom = Time.time;
                    voice.Say("Idle", false);
                }
            });
        }
    }

    [HarmonyPatch(typeof(ShopZone), "TurnOn")]
    static class TerminalSwitchedOn
    {
        /// <summary>
        /// Captured before TurnOn runs, so only a terminal that wasn't in use and isn't forced off
        /// counts as switching on; calls on a running terminal are ignored.
        /// </summary>
        static void Prefix(ShopZone __instance, bool ___inUse, out bool __state)
        {
            __state = !___inUse && !__instance.forcedOff;
        }

        static void Postfix(ShopZone __instance, bool __state)
        {
            if (__state)
                ModLog.Guard("Terminal on", delegate { TerminalVoices.SwitchedOn(__instance); });
        }
    }

    [HarmonyPatch(typeof(ShopZone), "TurnOff")]
    static class TerminalSwitchedOff
    {
        /// <summary>
        /// Mirrors the switch-on patch: only a terminal that was in use when TurnOff started counts
        /// as switched off.
        /// </summary>
        static void Prefix(bool ___inUse, out bool __state)
        {
            __state = ___inUse;
        }

        static void Postfix(ShopZone __instance, bool __state)
        {
            if (__state)
                ModLog.Guard("Terminal off", delegate { TerminalVoices.SwitchedOff(__instance); });
        }
    }

    [HarmonyPatch(typeof(ShopButton), "OnPointerClick")]
    static class ShopButtonClicked
    {
        static void Postfix(ShopButton __instance)
        {
            // A click counts as failed when the shop button is marked as failing or deactivated.
            ModLog.Guard("Terminal button", delegate { TerminalVoices.ButtonClicked(__instance, __instance.failure || __instance.deactivated); });
        }
    }

    [HarmonyPatch(typeof(Button), "Press")]
    static class UiButtonClicked
    {
        static void Postfix(Button __instance)
        {
            // Plain UI buttons count as failed clicks when inactive or not interactable.
            ModLog.Guard("Terminal button", delegate { TerminalVoices.ButtonClicked(__instance, !__instance.IsActive() || !__instance.IsInteractable()); });
        }
    }

    [HarmonyPatch(typeof(VariationInfo), "WeaponBought")]
    static class ShopWeaponBought
    {
        static void Postfix(VariationInfo __instance)
        {
            ModLog.Guard("Shop purchase", delegate { TerminalVoices.WeaponBought(__instance); });
        }
    }

    [HarmonyPatch(typeof(EndlessGrid), "NextWave")]
    static class CybergrindNextWave
    {
        static void Postfix()
        {
            ModLog.Guard("Cybergrind wave", TerminalVoices.WaveStarted);
        }
    }

    [HarmonyPatch(typeof(FinalCyberRank), "Appear")]
    static class CybergrindResultsAppear
    {
        static void Postfix(bool ___gameOver)
        {
            // Only the game-over form of the results screen reaches the voice.
            if (___gameOver)
                ModLog.Guard("Cybergrind results", TerminalVoices.CybergrindResultsShown);
        }
    }

    [HarmonyPatch(typeof(StatsManager), "SendInfo")]
    static class LevelFinished
    {
        static void Postfix(StatsManager __instance)
        {
            ModLog.Guard("Level finished", delegate { TerminalVoices.LevelFinished(__instance); });
        }
    }
}
