/*
 * BepInEx entry point. Awake sets the shared Instance and Log, starts the mirrored log file, binds
 * the settings and initializes VoiceBank. It then applies the attribute patches and the EventHooks
 * table through one Harmony instance. Finally it registers a sceneLoaded handler that runs each
 * system's per-scene setup.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace UltraVox
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.ultravox.ultravox";
        public const string Name = "UltraVox";
        public const string Version = "1.0.0";

        /// <summary>
        /// Used by static classes to start coroutines; HellItself.Speak runs through it.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static, so that static classes and ModLog.Guard can log without a plugin reference.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> Subtitles;
        internal static ConfigEntry<bool> ColoredSubtitles;
        internal static ConfigEntry<float> ChatterSeconds;
        internal static ConfigEntry<bool> LogVoiceEvents;
        internal static ConfigEntry<bool> AlwaysMaleMindflayer;

        void Awake()
        {
            Instance = this;
            // Must be set before anything below runs, since Guard reports failures through
            // Plugin.Log.
            Log = Logger;

            // Everything from here on - patches, scene hooks - is mirrored into the plugin folder.
            ModLog.Start(Logger, Path.GetDirectoryName(Info.Location));
            Enabled = Config.Bind("General", "Enabled", true, "Play enemy voice lines.");
            // Limited to the range 0 to 1.
            Volume = Config.Bind("General", "Volume", 1f, new ConfigDescription("Voice volume, on top of the game's sound effects volume.", new AcceptableValueRange<float>(0f, 1f)));
            Subtitles = Config.Bind("General", "Subtitles", true, "Show subtitles for voice lines. The game's own subtitle setting must also be on.");
            ColoredSubtitles = Config.Bind("General", "ColoredSubtitles", true, "Show each character's subtitles in their own color.");
            // Limited to the range 3 to 120 seconds.
            ChatterSeconds = Config.Bind("General", "ChatterSeconds", 12f, new ConfigDescription("Average time between idle chatter lines for each enemy.", new AcceptableValueRange<float>(3f, 120f)));
            LogVoiceEvents = Config.Bind("Testing", "LogVoiceEvents", false, "Write every voice event to UltraVox.log: which line played, or why none did. For bug reports.");
            AlwaysMaleMindflayer = Config.Bind("Testing", "AlwaysMaleMindflayer", false, "Give every Mindflayer the male voice. In the game only 1 in 50 Mindflayers is male.");

            // Runs before any patch is applied, so the hooks find VoiceBank ready.
            VoiceBank.Initialize(Config);

            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Uses the same Harmony instance, after PatchAll.
            EventHooks.Apply(harmony);

            // Per-scene setup.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                // Which scene a report came from: players describe locations by level number.
                Log.LogInfo($"Scene: {SceneHelper.CurrentScene}");
                // Each setup step is guarded on its own, so one throwing does not skip the steps
                // after it.
                ModLog.Guard("PreloadScene", () => VoiceBank.PreloadScene());
                ModLog.Guard("Scripted moments", () => SpecialMoments.OnSceneLoaded());
                ModLog.Guard("Earthmover", () => EarthmoverMoments.OnSceneLoaded());
                ModLog.Guard("Terminals", () => TerminalVoices.OnSceneLoaded());
                ModLog.Guard("Dual bosses", () => DualBosses.OnSceneLoaded());
                // Resets the boss-death time and requests the narrator's pack when the level is
                // one of its levels.
                ModLog.Guard("Hell Itself", () => HellItself.OnSceneLoaded());
            };

            // VoiceBank.EnemyCount is read after Initialize.
            Log.LogInfo($"{Name} {Version} loaded with voices for {VoiceBank.EnemyCount} enemies");
        }
    }
}
