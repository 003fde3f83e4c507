/*
 * Tests the core path of a voice line, from extraction through queueing, playback and cleanup.
 * VoicedLevel loads Level 1-1 with an inactive Filth and Stalker, so both voice sets load before a
 * test spawns more. Tests then read per-enemy events through Said and check timing by running the
 * engine just before and just after an expected moment. Cache is the per-build folder where
 * Filth's clips are extracted. The last test writes a broken file there before loading.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace UltraVox.Tests
{
    public class VoiceTests : PluginTest
    {
        public VoiceTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The module version ID changes with each build, so each build of the plugin gets its own
        /// cache folder.
        /// </summary>
        static string Cache => Path.Combine(Paths.CachePath, "UltraVox", typeof(Plugin).Assembly.ManifestModule.ModuleVersionId.ToString("N"), "Filth");

        /// <summary>
        /// Binds the existing Filth entry in the Actors section to get a handle to it.
        /// </summary>
        static ConfigEntry<string> Actor => PluginFixture.Config.Bind("Actors", "Filth", "", "");

        /// <summary>
        /// Reads the timestamp in seconds from characters 6 to 11 of a log line.
        /// </summary>
        static float At(string line) => float.Parse(line.Substring(6, 6));

        // The enemy's voice events after its set-up, joined by "|".
        string Said(EnemyIdentifier e) => string.Join("|", Lines($"#{e.GetInstanceID()} ").Skip(1).Select(l => l.Split($"#{e.GetInstanceID()} ")[1]));

        // The level's inactive enemies get their voices loaded with the scene, in the 2 s that follow.
        void VoicedLevel()
        {
            Level("Level 1-1");
            Spawn(EnemyType.Filth).gameObject.SetActive(false);
            Spawn(EnemyType.Stalker).gameObject.SetActive(false);
            Engine.Run(2f);
        }

        [Fact]
        public void ScenePreloadExtractsAndLoadsTheLevelsVoices()
        {
            VoicedLevel();
            Assert.Single(Lines("Info: Scene: Level 1-1"));
            Assert.Contains("Loaded 6 voice lines for Filth", File.ReadAllText(PluginFixture.LogFile));
            // All six Filth clips for the Placeholder actor are on disk, and the old cache folder
            // has been removed.
            Assert.Equal(6, Directory.GetFiles(Path.Combine(Cache, "Placeholder"), "*.wav").Length);
            Assert.False(Directory.Exists(Fixture.OldCache));
        }

        [Fact]
        public void SpawnLinePlaysFromTheEnemysVoiceChild()
        {
            VoicedLevel();
            var filth = Spawn(EnemyType.Filth);
            Engine.Run(0.5f);
            Assert.Equal("Spawn: played Filth/Placeholder/Spawn_1.wav", Said(filth));
            var voice = filth.transform.Find("UltraVox Voice").GetComponent<AudioSource>();
            Assert.True(voice.isPlaying);
            Engine.Run(0.7f);
            // The spawn clip ends within 0.7 s.
            Assert.False(voice.isPlaying);
        }

        [Fact]
        public void DeathLinePlaysOnceWhereTheBodyFell()
        {
            VoicedLevel();
            var filth = Spawn(EnemyType.Filth);
            Engine.Run(2.5f);
            filth.Death(false);
            // The second Death call adds no second line.
            filth.Death(false);
            Assert.Equal("Spawn: played Filth/Placeholder/Spawn_1.wav|Death: played Filth/Placeholder/Death_1.wav", Said(filth));
            // The death line plays from a source with no parent, placed where the body was at z =
            // 30. It is destroyed between 1.45 s and 1.55 s later.
            var voice = Object.FindObjectsOfType<AudioSource>().Single(s => s.transform.parent == null);
            Assert.True(voice.isPlaying);
            Assert.Equal(30f, voice.transform.position.z);
            Engine.Run(1.45f);
            Assert.True(voice);
            Engine.Run(0.1f);
            Assert.False(voice);
        }

        [Fact]
        public void ChatterComesAtIntervalsAndApproachedOncePerCooldown()
        {
            VoicedLevel();
            var filth = Spawn(EnemyType.Filth);
            Engine.Run(60f);
            var chatter = Lines("Chatter: played");
            // Each gap is measured from the previous chatter, and the first gap from 2 s.
            var times = chatter.Select(At).Prepend(2f).ToList();
            Assert.InRange(chatter.Count, 3, 10);
            for (int i = 1; i < chatter.Count; i++)
                Assert.NotEqual(chatter[i].Split('/')[2], chatter[i - 1].Split('/')[2]);
            for (int i = 1; i < times.Count; i++)
                Assert.InRange(times[i] - times[i - 1], 5.9f, 18.1f);
            Assert.Empty(Lines("Approached:"));
            // Steps frame by frame until the next chatter, then waits 2.1 s before moving the
            // Filth to z = 11 so that it approaches.
            while (Lines("Chatter: played").Count == chatter.Count)
                Engine.Frame();
            Engine.Run(2.1f);
            filth.transform.position = new Vector3(0f, 0f, 11f);
            Engine.Frame();
            Assert.Single(Lines("Approached: played Filth/Placeholder/Approached_1.wav"));
            Engine.Run(19.8f);
            // A second approach check 19.8 s later is still covered by the cooldown.
            Assert.Single(Lines("Approached:"));
        }

        [Fact]
        public void OtherLinesWaitForTheSpawnLineAtMostFiveSeconds()
        {
            VoicedLevel();
            var eid = Spawn(EnemyType.Stalker);
            var stalker = eid.gameObject.AddComponent<Stalker>();
            Engine.Frame();
            stalker.Countdown();
            Engine.Frame();
            stalker.Countdown();
            const string Wait = "Detonate: skipped: its spawn line comes first", Played = "Detonate: played Stalker/Placeholder/Detonate_1.wav";
            // The countdown made before the spawn line is skipped and waits. The one after it
            // plays once the spawn line is done.
            Assert.Equal(string.Join("|", Wait, "Spawn: played Stalker/Placeholder/Spawn_1.wav", Played), Said(eid));
            var never = Spawn(EnemyType.Stalker);
            never.enabled = false;   // never started, so its spawn line is never queued
            stalker = never.gameObject.AddComponent<Stalker>();
            stalker.Countdown();
            Engine.Run(4.9f);
            // The first countdown is blocked because the other Stalker's line is playing. At 4.9 s
            // the line is still waiting, and by 5.1 s it plays without any spawn line.
            stalker.Countdown();
            Engine.Run(0.2f);
            stalker.Countdown();
            Assert.Equal(string.Join("|", "Detonate: skipped: another line of this enemy type is playing or just ended", Wait, Played), Said(never));
        }

        [Fact]
        public void OneVoicePerEnemyTypeAtATimeWithAQuietGap()
        {
            VoicedLevel();
            var a = Spawn(EnemyType.Filth);
            var b = Spawn(EnemyType.Filth, 20f);
            var other = Spawn(EnemyType.Stalker);
            Engine.Run(1.1f);
            Assert.Equal("Spawn: played Filth/Placeholder/Spawn_1.wav", Said(a));
            // Filth b gives up after waiting 1 s. The Stalker plays at the same time because it is
            // another type.
            Assert.Equal("Spawn: skipped: another line of this enemy type is playing or just ended (gave up after 1 s)", Said(b));
            Assert.Equal("Spawn: played Stalker/Placeholder/Spawn_1.wav", Said(other));
            var c = Spawn(EnemyType.Filth);
            Engine.Run(0.8f);
            // Filth c, spawned as a plays out, is still silent 0.8 s later and has spoken by 1.1
            // s.
            Assert.Equal("", Said(c));
            Engine.Run(0.3f);
            Assert.Equal("Spawn: played Filth/Placeholder/Spawn_1.wav", Said(c));
        }

        [Fact]
        public void MutedAndDeadEnemiesStaySilent()
        {
            VoicedLevel();
            var eid = Spawn(EnemyType.Guttertank, 5f);
            var tank = eid.gameObject.AddComponent<Guttertank>();
            tank.punchOnSpawn = true;
            Engine.Run(3.9f);
            // At 3.9 s the punch hit is still muted. At 4.1 s it plays, and nothing follows the
            // death.
            tank.TargetBeenHit();
            Engine.Run(0.2f);
            tank.TargetBeenHit();
            eid.Death(false);
            Engine.Run(30f);
            tank.TargetBeenHit();
            Assert.Equal("Spawn: skipped: muted (gave up after 1 s)|PunchHit: skipped: muted"
                + "|PunchHit: played Guttertank/Placeholder/PunchHit_1.wav|Death: played Guttertank/Placeholder/Death_1.wav", Said(eid));
        }

        [Fact]
        public void FilthHasTwoActorsAndSubtitlesFromItsTable()
        {
            Assert.Contains("[Actors]", File.ReadAllText(Fixture.ConfigFile));
            try
            {
                Actor.Value = "Placeholder2";
                Assert.Equal("Placeholder2", Actor.Value);
                // An unknown actor name is turned back into Placeholder.
                Actor.Value = "Nobody";
                Assert.Equal("Placeholder", Actor.Value);
            }
            finally
            {
                Actor.Value = "Placeholder";
            }
            VoicedLevel();
            Spawn(EnemyType.Filth);
            Engine.Run(0.5f);
            // The subtitle has no colour tag.
            Assert.Single(Lines("Log: Subtitle: [Spawn_1]"));
        }

        [Fact]
        public void AClipThatFailsToLoadIsLoggedAndNeverPlayed()
        {
            string bad = Path.Combine(Path.GetDirectoryName(Cache), "Mannequin", "Placeholder", "Spawn_1.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(bad));
            // Writes a file that is not a WAV into the Mannequin cache so that its spawn clip
            // fails to decode.
            File.WriteAllText(bad, "not a wave");
            VoicedLevel();
            var mannequin = Spawn(EnemyType.Mannequin);
            Engine.Run(3.5f);
            Assert.Single(Lines("Warning: Could not load Mannequin/Placeholder/Spawn_1.wav: Failed to decode audio: not a WAV file"));
            Assert.Single(Lines("Info: Loaded 2 voice lines for Mannequin"));
            // Only 2 lines load, and the spawn line gives up after 3 s while waiting for the
            // broken clip.
            Assert.Equal("Spawn: skipped: line still loading (gave up after 3 s)", Said(mannequin));
        }
    }
}
