/*
 * Checks the BepInEx config file layout and that changed settings take effect without a restart.
 * It also checks that the plugin's log file takes only its own lines. Spawned loads Level 1-1
 * again for each step, so every check sees fresh spawns. Said reads back one enemy's Spawn events
 * by its instance ID. Settings are restored in a finally block because the fixture's config is
 * shared by all tests.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace UltraVox.Tests
{
    public class SettingsTests : PluginTest
    {
        public SettingsTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Loads Level 1-1 again, spawns one enemy per type and gives them 4 s, enough for each
        /// spawn line to resolve.
        /// </summary>
        EnemyIdentifier[] Spawned(params EnemyType[] types)
        {
            Level("Level 1-1");
            var enemies = types.Select(t => Spawn(t)).ToArray();
            Engine.Run(4f);
            return enemies;
        }

        /// <summary>
        /// Joins the Spawn events logged for this enemy's instance ID.
        /// </summary>
        string Said(EnemyIdentifier e) => string.Join("\n", Lines($"#{e.GetInstanceID()} Spawn:"));

        [Fact]
        public void SettingsAreWrittenReadAndTakeEffectWhileRunning()
        {
            // Splits the config text into sections, mapping each "[Name]" header to the text up to
            // the next "[".
            var sections = Regex.Matches(File.ReadAllText(Fixture.ConfigFile).Replace("\r", ""), @"\[(\w+)\]\n([^\[]*)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            // Takes the voice name from the third "/" segment of each embedded subtitles.tsv
            // resource name.
            string voices = string.Join(" ", typeof(Plugin).Assembly.GetManifestResourceNames().Where(n => n.EndsWith("/subtitles.tsv")).Select(n => n.Split('/')[2]));
            var keys = new[] { ("General", "Enabled Volume Subtitles ColoredSubtitles ChatterSeconds"), ("Testing", "LogVoiceEvents AlwaysMaleMindflayer"), ("Enemies", voices), ("Actors", voices) };
            foreach (var (section, names) in keys)
                Assert.All(names.Split(), k => Assert.Matches($"## .+\n{k} = ", sections[section]));
            Assert.Contains("\nLogVoiceEvents = true", sections["Testing"]);

            // Binds the same keys again to get handles to the running entries.
            var filthOn = PluginFixture.Config.Bind("Enemies", "Filth", true, "");
            var actor = PluginFixture.Config.Bind("Actors", "Filth", "", "");
            try
            {
                Plugin.Enabled.Value = false;
                Assert.Contains("skipped: voices are off", Said(Spawned(EnemyType.Filth)[0]));
                Plugin.Enabled.Value = true;
                filthOn.Value = false;
                var pair = Spawned(EnemyType.Filth, EnemyType.Stalker);
                Assert.Contains("skipped: this enemy is off", Said(pair[0]));
                // Turning Filth off must not silence the Stalker spawned with it.
                Assert.Contains("played Stalker/", Said(pair[1]));

                filthOn.Value = true;
                actor.Value = "Placeholder2";
                Plugin.Volume.Value = 0.5f;
                Plugin.Subtitles.Value = false;
                var filth = Spawned(EnemyType.Filth)[0];
                Assert.Contains("played Filth/Placeholder2/Spawn_1.wav", Said(filth));
                Assert.Equal(0.5f, filth.GetComponentInChildren<AudioSource>().volume);
                Assert.Empty(Lines("[Spawn_1]"));

                actor.Value = "Retired";
                // A volume of 3 shows up as 1 on the source. The unknown actor "Retired" falls
                // back to Placeholder.
                Plugin.Volume.Value = 3f;
                Plugin.Subtitles.Value = true;
                filth = Spawned(EnemyType.Filth)[0];
                Assert.Contains("played Filth/Placeholder/Spawn_1.wav", Said(filth));
                Assert.Equal(1f, filth.GetComponentInChildren<AudioSource>().volume);
                Assert.Single(Lines("[Spawn_1]"));
            }
            finally
            {
                Plugin.Enabled.Value = filthOn.Value = Plugin.Subtitles.Value = true;
                Plugin.Volume.Value = 1f;
                actor.Value = "Placeholder";
            }
        }

        [Fact]
        public void LogFileTakesOwnLinesAndOurUnityErrorsAndGuardedHooksFailOnce()
        {
            Level("Level 1-4");
            var first = Spawn(EnemyType.V2).gameObject.AddComponent<V2>();
            Engine.Frame();
            // The V2 is made inactive before BeginEscape, which makes Unity refuse to start a
            // coroutine. The log must show that error.
            first.gameObject.SetActive(false);
            first.BeginEscape();
            // Destroying the StatsManager makes the V2 hooks throw. The repeated failures must be
            // logged only once.
            Object.Destroy(MonoSingleton<StatsManager>.Instance.gameObject);
            Engine.Frame();
            // V2s spawned afterwards must still speak.
            var again = new[] { Spawn(EnemyType.V2), Spawn(EnemyType.V2) };
            foreach (var e in again)
                e.gameObject.AddComponent<V2>();
            Engine.Run(3f);
            BepInEx.Logging.Logger.CreateLogSource("Other").LogInfo("other source");
            Debug.LogWarning("a warning");
            // An error logged from another thread must stay out of the plugin's log, and so must
            // another log source and a plain warning.
            var thread = new Thread(Debug.LogError);
            thread.Start("not ours");
            thread.Join();

            string log = File.ReadAllText(PluginFixture.LogFile);
            Assert.Contains("Unity Error: Coroutine couldn't be started because the game object 'V2' is inactive!", log);
            // Splitting the log on the message gives 2 parts, which means the message occurs
            // exactly once.
            Assert.Equal(2, log.Split("V2 appears failed (further identical errors are not logged): System.NullReferenceException").Length);
            Assert.Single(Lines("V2 appears failed"));
            Assert.DoesNotContain(Lines("Exception"), l => l.StartsWith("Exception"));
            Assert.Contains($"V2 #{again[0].GetInstanceID()} Spawn: played", log);
            Assert.DoesNotContain("other source", log);
            Assert.DoesNotContain("a warning", log);
            Assert.DoesNotContain("not ours", log);
        }
    }
}
