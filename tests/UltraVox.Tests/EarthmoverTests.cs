/*
 * Checks the plugin's Centaur lines in level 7-4. Triggers fired by name queue lines that play one
 * at a time, at least 0.9 s apart. Each line plays at most once per load of the level, and
 * matching screech sounds are turned down meanwhile. An interruption or the countdown drops the
 * queue, the countdown's end stops the voice, and other levels play nothing. Each test loads 7-4,
 * fires game objects, advances engine time and reads the log back through Played and Lines.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltraVox.Tests
{
    public class EarthmoverTests : PluginTest
    {
        public EarthmoverTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Only the name differs between these activators, so the name alone decides which line is
        /// queued.
        /// </summary>
        static void Act(params string[] names)
        {
            foreach (string n in names)
                Make<ObjectActivator>(n).Activate(false);
        }

        /// <summary>
        /// Of these sources, CentaurSpotted and CentaurHurt get turned down and Other does not.
        /// </summary>
        static AudioSource Screech(string clip)
        {
            var s = Make<AudioSource>("Screech");
            s.clip = new AudioClip { name = clip };
            return s;
        }

        void Start74()
        {
            Level("Level 7-4");
            Engine.Run(1f);
        }

        [Fact]
        public void CentaurFullTurnsDownTheScreechAndSaysDetectedASecondLater()
        {
            Start74();
            var spotted = Screech("CentaurSpotted");
            spotted.volume = 0.8f;
            Act("Centaur Full");
            // Nothing has played after 0.9 s but Detected has by 1.1 s, so the line follows the
            // trigger by about a second.
            Engine.Run(0.9f);
            Assert.Equal("", Played("Centaur"));
            Engine.Run(0.2f);
            Assert.Equal("Detected", Played("Centaur"));
            // 0.8 × 0.63 = 0.504, so the screech keeps 63% of its volume.
            Assert.Equal(0.504f, spotted.volume, 3);
        }

        [Fact]
        public void TriggersQueueOneAtATimeOncePerLevelAndOnlyIn74()
        {
            void All()
            {
                Act("Centaur Full", "EntryTrigger", "BrainFightTrigger", "EscapeFightStart");
                Make<ObjectActivator>("Deactivator", parent: new GameObject("Forcefield").transform).Activate(false);
                Make<HookPoint>("Switch").SwitchPulled();
                var brain = Spawn(EnemyType.Centaur);
                brain.gameObject.name = "Brain";
                brain.Death(false);
                Spawn(EnemyType.Filth).transform.SetParent(new GameObject("SecuritySystem").transform, false);
            }
            Start74();
            AudioSource hurt = Screech("CentaurHurt"), other = Screech("Other");
            All();
            // Ten seconds lets the whole queue play, and the second round then must add nothing.
            Engine.Run(10f);
            All();
            Engine.Run(3f);
            Assert.Equal("InteriorBreach CoreBattle SecurityTeam ShieldDown BloodTanks SelfDestruct SecuritySystem Detected", Played("Centaur"));
            var at = Lines(": played Centaur/").Select(l => float.Parse(l.Substring(6, l.IndexOf('s') - 6))).ToList();
            // Each time is paired with the one before it. For times 1.0 and 2.1 the gap is 1.1,
            // and every gap must be at least 0.9 s.
            Assert.All(at.Skip(1).Zip(at), p => Assert.True(p.First - p.Second >= 0.9f));
            Assert.Equal(0.63f, hurt.volume, 3);
            Assert.Equal(1f, other.volume);
            Start74();
            Act("EntryTrigger");
            Engine.Run(0.1f);
            Assert.Equal("InteriorBreach", Played("Centaur"));
            Level("Level 7-3");
            Engine.Run(1f);
            All();
            Make<Countdown>("Countdown").ChangeTime(60f);
            Engine.Run(3f);
            Assert.Equal("", Played("Centaur"));
        }

        [Fact]
        public void InterruptionAndCountdownDropTheQueueAndTheEndStopsTheVoice()
        {
            Start74();
            Act("FakeExplosionSpawner");
            Engine.Run(0.5f);
            Act("EntryTrigger", "BrainFightTrigger", "EscapeFightStart");
            Engine.Run(4f);
            // Exactly these three lines play: nothing queued by EscapeFightStart is heard, and
            // Interrupted follows CoreBattle.
            Assert.Equal("InteriorBreach CoreBattle Interrupted", Played("Centaur"));
            Make<ObjectActivator>("Deactivator", parent: new GameObject("Forcefield").transform).Activate(false);
            Make<HookPoint>("Switch").SwitchPulled();
            Engine.Run(0.5f);
            Make<Countdown>("Countdown").ChangeTime(60f);
            Assert.EndsWith("ShieldDown Exploding", Played("Centaur"));
            Engine.Run(3f);
            Assert.EndsWith("ShieldDown Exploding", Played("Centaur"));
            Start74();
            Act("EntryTrigger", "BrainFightTrigger");
            Engine.Run(0.5f);
            Act("CountdownEnd");
            Engine.Run(3f);
            // CountdownEnd, half a second in, leaves only InteriorBreach played, drops CoreBattle
            // and logs the stop once.
            Assert.Equal("InteriorBreach", Played("Centaur"));
            Assert.Single(Lines("Stop: the Earthmover explodes"));
        }
    }
}
