/*
 * Tests HellItself's lines, which are spoken for level events rather than by an enemy of his own.
 * Each test loads a level with Go or Level and moves time with Engine.Run. It then fires game
 * objects built with Make or Spawn and checks the voice name returned by Played and the matching
 * log Lines. Several checks trigger the same event twice to prove a line is said once per level.
 * Loading the level again is what allows a line to be said again.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltraVox.Tests
{
    public class HellItselfTests : PluginTest
    {
        public HellItselfTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Gives the newly loaded level 1 s of engine time before the test acts on it.
        /// </summary>
        void Go(string scene)
        {
            Level(scene);
            Engine.Run(1f);
        }

        /// <summary>
        /// Calls StartLevel twice on the same OnLevelStart, so callers can check that a repeated
        /// level start still gives one line. It then starts the stats timer.
        /// </summary>
        void StartLevel()
        {
            var start = Make<OnLevelStart>("FirstRoom");
            start.StartLevel();
            start.StartLevel();
            StatsManager.Instance.StartTimer();
        }

        [Fact]
        public void StartingLevel11SaysHisLevelLineOnce()
        {
            Go("Level 1-1");
            StartLevel();
            Engine.Run(1f);
            Assert.Equal("Door@1-1", Played("HellItself"));
            // Both starts together produce one subtitle.
            Assert.Single(Lines("[Door@1-1_1]"));
        }

        [Fact]
        public void BossDoorsOpenWithin20sAfterTheLastBossDies()
        {
            Go("Level 0-1");
            var faces = new[] { Spawn(EnemyType.MaliciousFace), Spawn(EnemyType.MaliciousFace) };
            Engine.Run(0.1f);
            // Door A opens while the second face is still alive, so it must stay silent.
            faces[0].Death(false);
            Make<FinalDoor>("A").Open();
            faces[1].Death(false);
            // Door B opens 20.5 s after the last boss died, which is past the 20 s window, so
            // nothing is played for the whole first run.
            Engine.Run(20.5f);
            Make<FinalDoor>("B").Open();
            Engine.Run(0.1f);
            Assert.Equal("", Played("HellItself"));
            // The level is loaded again before the in-window case, so that the earlier silence
            // cannot hold back the FinalDoor line.
            Go("Level 0-1");
            Spawn(EnemyType.MaliciousFace).Death(false);
            // Opening at 19.5 s falls inside the 20 s window.
            Engine.Run(19.5f);
            Make<FinalDoor>("C").Open();
            Engine.Run(0.1f);
            Assert.Equal("FinalDoor", Played("HellItself"));
            Go("Level 0-5");
            Spawn(EnemyType.Cerberus).Death(false);
            Make<Door>("Gate").Open();
            Engine.Run(0.1f);
            Assert.Equal("Gates", Played("HellItself"));
        }

        [Fact]
        public void LevelTriggersSpeakOncePerLevelAndOnlyInHisLevels()
        {
            Go("Level 6-1");
            Make<SlowMo>("Landing");
            Make<SlowMo>("Again");
            // The two SlowMo triggers in 6-1 produce City only once.
            Engine.Run(0.1f);
            Assert.Equal("City", Played("HellItself"));
            Go("Level 8-1");
            var off = Make<MusicChanger>("FakeExitOutsideMusicTrigger");
            // The first trigger is changed while inactive. Together with the second, active
            // trigger, the result is a single FakeExit.
            off.gameObject.SetActive(false);
            off.Change();
            Make<MusicChanger>("FakeExitOutsideMusicTrigger").Change();
            Engine.Run(0.1f);
            Assert.Equal("FakeExit", Played("HellItself"));
            Go("Level 7-3");
            Make<EnemySpawnRadius>("Tree").SpawnEnemy();
            Make<EnemySpawnRadius>("Tree").SpawnEnemy();
            Engine.Run(0.1f);
            Assert.Equal("BloodTree", Played("HellItself"));
            Assert.Empty(Lines("Subtitle:"));
            Go("Level 8-4");
            var applause = Make<AudioSource>("Applause");
            var crowd = Make<AudioSource>("Crowd");
            crowd.clip = new AudioClip { name = "CrowdAPPLAUSE" };
            // The mixer's sfx volume is set to 0.5 so the test can see that the crowd sources keep
            // it and that his own voice uses it.
            AudioMixerController.Instance.sfxVolume = 0.5f;
            Make<ObjectActivator>("Impact").Activate(false);
            Make<ObjectActivator>("Impact").Activate(false);
            Assert.Equal(0.5f, applause.volume);
            Assert.Equal(0.5f, crowd.volume);
            // CurtainCall comes between 1.9 s and 2.1 s after the impact, not at once.
            Engine.Run(1.9f);
            Assert.Equal("", Played("HellItself"));
            Engine.Run(0.2f);
            Assert.Equal("CurtainCall", Played("HellItself"));
            Assert.Equal(0.5f, Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "UltraVox Voice").volume);
            Go("Level 1-2");
            StartLevel();
            Make<ObjectActivator>("Impact").Activate(false);
            Engine.Run(3f);
            // Level 1-2 is not one of his levels, so the same impact gives no HellItself events at
            // all.
            Assert.Empty(Lines("HellItself #"));
        }

        [Fact]
        public void WaitsAtMost5sRealTimeForHisVoiceAndHoldsTheSubtitleWhilePaused()
        {
            Go("Level 1-1");
            var gates = VoiceBank.Pick(HellItself.Name, "Gates");
            var clip = gates.Clip;
            float scale = Time.timeScale;
            try
            {
                // Clears the clip of the picked Gates entry and stops scaled time, so the wait
                // below can only end by real time.
                gates.Clip = null;
                Time.timeScale = 0f;
                StartLevel();
                Engine.Run(4.95f);
                Assert.Equal("", Played("HellItself"));
                // The Door@1-1 line appears between 4.95 s and 5.05 s, which shows the wait is
                // capped at 5 s.
                Engine.Run(0.1f);
                Assert.Equal("Door@1-1", Played("HellItself"));
                var shown = SubtitleController.Instance.container.GetComponentsInChildren<Subtitle>();
                // While paused, the subtitle stays fully opaque. It is still shown 0.85 s later
                // and gone by 1.05 s.
                Assert.Equal(1f, Assert.Single(shown).currentAlpha);
                Engine.Run(0.85f);
                Assert.Single(SubtitleController.Instance.container.GetComponentsInChildren<Subtitle>());
                Engine.Run(0.2f);
                Assert.Empty(SubtitleController.Instance.container.GetComponentsInChildren<Subtitle>());
            }
            finally
            {
                // Restores the shared clip and time scale so that later tests start from normal
                // values.
                gates.Clip = clip;
                Time.timeScale = scale;
            }
        }
    }
}
