/*
 * Tests one-off voice moments tied to specific bosses and scripted events. Each test drives hooked
 * game methods directly, such as KnockedOut, SlowStart, CoinCatch, Activate or health changes. It
 * counts log lines with N and finds playing clips with Playing. Several checks compare counts
 * before and after a short Engine.Run, which pins down delays. They also show that a normal spawn
 * line is skipped when a scripted moment has already spoken for that enemy.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltraVox.Tests
{
    public class MomentTests : PluginTest
    {
        public MomentTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Counts log lines that contain the given text.
        /// </summary>
        int N(string part) => Lines(part).Count;

        /// <summary>
        /// Adds a V2 component to a freshly spawned V2 enemy. The second flag marks the second
        /// encounter used in 4-4.
        /// </summary>
        static V2 NewV2(bool second = false)
        {
            var v2 = Spawn(EnemyType.V2).gameObject.AddComponent<V2>();
            v2.secondEncounter = second;
            return v2;
        }

        /// <summary>
        /// Returns the single AudioSource that is playing a clip whose name contains the text.
        /// Single throws if there are none or several.
        /// </summary>
        static AudioSource Playing(string clip) => Object.FindObjectsOfType<AudioSource>().Single(s => s.isPlaying && s.clip.name.Contains(clip));

        [Fact]
        public void V2SpeaksThroughBothFightsAndItsFall()
        {
            Level("Level 1-4");
            var a = NewV2();
            Engine.Frame();
            // The spawn line is not out 0.2 s after the first frame, but it is out by 0.4 s.
            Engine.Run(0.2f);
            Assert.Equal(0, N("Spawn: played V2/"));
            Engine.Run(0.2f);
            Assert.Equal(1, N("Spawn: played V2/"));
            Engine.Run(2.5f);
            a.dead = true;
            a.KnockedOut("t");
            a.GetComponent<EnemyIdentifier>().Death(false);
            Engine.Run(18f);
            // KnockedOut is called again 18 s after the death, and it still leaves exactly one
            // Defeated line.
            a.KnockedOut("t");
            Assert.Equal(1, N("Death: played V2/"));
            Assert.Equal(1, N("Defeated: played V2/"));
            Engine.Run(2.5f);
            var b = NewV2();
            Engine.Run(0.5f);
            b.BeginEscape();
            Engine.Run(0.3f);
            // Fleeing comes between 0.3 s and 0.8 s after BeginEscape.
            Assert.Equal(0, N("Fleeing: played"));
            Engine.Run(0.5f);
            Assert.Equal(1, N("Fleeing: played"));
            // Raising the restart count is what makes the next V2 give a Respawn line. The Respawn
            // count reaches 2 with c.
            StatsManager.Instance.restarts++;
            Engine.Run(2.5f);
            var c = NewV2();
            Engine.Run(0.5f);
            Assert.Equal(2, N("Respawn: played V2/"));
            c.BeginEscape();
            Engine.Run(3f);
            // A V2 spawned after c escapes gives the Phase2 line once.
            NewV2();
            Engine.Run(0.5f);
            Assert.Equal(1, N("Phase2: played V2/"));

            Level("Level 4-4");
            var second = NewV2(true);
            // The second-encounter V2 is kept inactive so its own activation happens only after
            // the cutscene.
            second.gameObject.SetActive(false);
            var fall = Make<ObjectActivator>("V2 Fall Activator");
            Engine.Run(0.5f);
            Make<CutsceneSkip>();
            Engine.Frame();
            Assert.Equal(1, N("Spawn: played V2Second/"));
            // A mouse press skips the cutscene. This logs the Stop and plays a Chatter line in the
            // same frame.
            Input.PressMouseButton(0);
            Engine.Frame();
            Assert.Equal(1, N("Stop: cutscene skipped"));
            Assert.Equal(1, N("Chatter: played V2Second/"));
            second.gameObject.SetActive(true);
            Engine.Frame();
            // Once activated, the V2's normal spawn line is skipped because the opening cutscene
            // already spoke for it.
            Assert.Equal(1, N("Spawn: skipped: its opening cutscene"));
            Engine.Run(2.5f);
            second.dead = true;
            second.KnockedOut("t");
            Assert.Equal(1, N("Defeated: played V2Second/"));
            fall.Activate(false);
            Engine.Frame();
            // After the fall activator fires, the death line plays at z = 0.
            Assert.Equal(0f, Playing("V2Second/Placeholder/Death").transform.position.z);
            bool Screaming() => Object.FindObjectsOfType<Transform>().Any(t => t.name == "UltraVox V2 splatter");
            // The splatter object exists 1.3 s later and is gone 0.1 s after that.
            Engine.Run(1.3f);
            Assert.True(Screaming());
            Engine.Run(0.1f);
            Assert.False(Screaming());
        }

        [Fact]
        public void CerberusStatuesAndTheFakeMassSpeakForTheirEnemies()
        {
            Level("Level 1-3");
            var cerberus = Spawn(EnemyType.Cerberus).gameObject;
            cerberus.SetActive(false);
            var mass = Spawn(EnemyType.HideousMass).gameObject;
            mass.SetActive(false);
            var slow = Make<StatueFake>();
            var quick = Make<StatueFake>();
            quick.quickSpawn = true;
            var fake = Make<MassAnimationReceiver>();
            fake.fakeMass = true;
            fake.realMass = mass;
            Engine.Run(0.5f);
            slow.Activate();
            slow.SlowStart();
            // After SlowStart, the statue's Cerberus line waits between 1.3 s and 1.5 s.
            Engine.Run(1.3f);
            Assert.Equal(0, N("Spawn: played Cerberus/"));
            Engine.Run(0.2f);
            Assert.Equal(1, N("Spawn: played Cerberus/"));
            Engine.Run(2.5f);
            quick.Activate();
            // GroundBreak on the fake mass speaks for the HideousMass. The real mass enabled after
            // it logs its own spawn as skipped.
            fake.GroundBreak();
            mass.SetActive(true);
            Engine.Run(2.5f);
            // Done on the quick statue adds the second Cerberus spawn line. The real Cerberus,
            // enabled afterwards, skips its own line.
            quick.Done();
            fake.SmallGroundBreak();
            cerberus.SetActive(true);
            Engine.Frame();
            Assert.Equal(2, N("Spawn: played Cerberus/"));
            Assert.Equal(1, N("Spawn: skipped: woke up from a statue"));
            Assert.Equal(1, N("Spawn: played HideousMass/"));
            Assert.Equal(1, N("Spawn: skipped: the copy bursting"));
        }

        [Fact]
        public void TheWickedAnswersTheSkulls()
        {
            Level("Level 0-S");
            var wicked = Spawn(EnemyType.Wicked).gameObject;
            wicked.AddComponent<Wicked>();
            var blue = Make<ItemIdentifier>();
            var red = Make<ItemIdentifier>();
            red.itemType = ItemType.SkullRed;
            var zone = Make<ItemPlaceZone>();
            zone.acceptedItemType = ItemType.SkullRed;
            zone.deactivateOnSuccess = new[] { wicked };
            Engine.Run(3f);
            blue.PickUp();
            // A second pickup of the blue skull adds no second BlueSkull line. The red skull is
            // likewise picked up twice for a single RedSkull line.
            blue.PickUp();
            Engine.Run(2.5f);
            red.PickUp();
            Engine.Run(2.5f);
            red.PickUp();
            red.transform.SetParent(zone.transform);
            // Placing the red skull in the zone that deactivates the Wicked plays RedSkullPlaced
            // at z = 30.
            zone.CheckItem(false);
            Assert.Equal(1, N("BlueSkull: played Wicked/"));
            Assert.Equal(1, N("RedSkull: played Wicked/"));
            Assert.Equal(30f, Playing("RedSkullPlaced").transform.position.z);
        }

        [Fact]
        public void TheFerrymanSpeaksAtHisDock()
        {
            Level("Level 5-2");
            // Builds a FerrymanFake at depth z whose real ferryman is spawned and kept inactive.
            FerrymanFake Dock(float z)
            {
                var dock = Make<FerrymanFake>("Dock", z);
                dock.realFerryman = Spawn(EnemyType.Ferryman).gameObject;
                dock.realFerryman.SetActive(false);
                return dock;
            }
            var toll = Dock(100f);
            var attacked = Dock(-200f);
            // The second dock is already activated, so its fight start gives Deceit instead of
            // BattleStart.
            attacked.activated = true;
            Engine.Run(1f);
            Assert.Equal(0, N("TollApproach: played"));
            // Moving the player to z = 70 brings them within reach of the toll dock at z = 100,
            // and TollApproach plays on the next frame.
            NewMovement.Instance.transform.position = new Vector3(0f, 0f, 70f);
            Engine.Frame();
            Assert.Equal(1, N("TollApproach: played"));
            Engine.Run(2.5f);
            toll.CoinCatch();
            Engine.Run(2.5f);
            toll.StartFight();
            Engine.Run(2.5f);
            attacked.StartFight();
            Engine.Run(0.5f);
            Assert.Equal(1, N("TollPaid: played"));
            Assert.Equal(1, N("BattleStart: played"));
            Assert.Equal(1, N("Deceit: played"));
        }

        [Fact]
        public void GeryonIsImpaledWithin60SecondsOfItsDeath()
        {
            Level("Level 8-4");
            var geryon = Spawn(EnemyType.Geryon);
            var impact = Make<ObjectActivator>("Impact");
            Engine.Run(3f);
            geryon.Death(false);
            // The death line is parented to the dying Geryon.
            Assert.Same(geryon.transform, Playing("Geryon/Placeholder/Death").transform.parent);
            impact.Activate(false);
            // Two impacts give only one Impaled line.
            impact.Activate(false);
            var late = Spawn(EnemyType.Geryon);
            Engine.Run(3f);
            late.Death(false);
            // The late Geryon died 61 s before the next impact. That is outside the 60 s window,
            // so the count stays at 1.
            Engine.Frame(61f);
            impact.Activate(false);
            Assert.Equal(1, N("Impaled: played"));
        }

        [Fact]
        public void DualSwordsmachinesShareASpawnLineAndEachGoesDown()
        {
            Level("Level 7-2");
            var agony = Spawn(EnemyType.Swordsmachine);
            agony.name = "Swordsmachine AGONY";
            agony.gameObject.AddComponent<SwordsMachine>();
            var tundra = Spawn(EnemyType.Swordsmachine);
            // TUNDRA is known only by its boss bar name, while AGONY is known by its object name.
            // The two are linked as symbiotes.
            tundra.gameObject.AddComponent<BossHealthBar>().bossName = "SWORDSMACHINE \"TUNDRA\"";
            Enemy a = agony.GetComponent<Enemy>(), b = tundra.GetComponent<Enemy>();
            a.symbiote = b;
            Engine.Run(0.25f);
            Assert.Equal(0, N(": played SwordsmachineDual/"));
            Engine.Run(0.1f);
            // Exactly one shared spawn subtitle appears between 0.25 s and 0.35 s, in one of the
            // two boss colours. Both individual spawn lines are logged as skipped.
            Assert.Contains(Assert.Single(Lines("[Spawn_")), new[] { "Log: Subtitle: <color=#C83232>[Spawn_1]</color>", "Log: Subtitle: <color=#3232C8>[Spawn_2]</color>" });
            Assert.Equal(2, N("Spawn: skipped: one of the dual bosses"));
            agony.GetComponent<SwordsMachine>().Enrage();
            // Enraging AGONY while the shared line plays is logged as muted.
            Assert.Equal(1, N("Enraged: skipped: muted"));
            Engine.Run(1.5f);
            for (int i = 0; i < 2; i++)
            {
                // Each pass keeps AGONY at zero health for 1.2 s and then revives it. Two passes
                // give two Down_1 lines.
                a.health = 0f;
                Engine.Run(1.2f);
                a.health = 10f;
                Engine.Frame();
            }
            // When both go down together, no Down_2 line is added.
            b.health = a.health = 0f;
            Engine.Run(0.5f);
            Assert.Equal(2, N("Down_1: played"));
            Assert.Equal(0, N("Down_2"));
        }

        [Fact]
        public void SpecialMomentsHappenOncePerLevel()
        {
            Level("Level 1-1");
            Engine.Frame();
            Assert.True(SpecialMoments.FirstTime("m"));
            Assert.False(SpecialMoments.FirstTime("m"));
            Assert.True(SpecialMoments.Happened("m"));
            // Loading the level again clears every recorded moment.
            Level("Level 1-1");
            Engine.Frame();
            Assert.False(SpecialMoments.Happened("m"));
        }

        [Fact]
        public void ASkippedSpawnLinesReasonReachesOnlyTheNextQueue()
        {
            Level("Level 1-1");
            var voice = EnemyVoice.For(Spawn(EnemyType.Filth));
            // The skip reason set before the first frame is logged once. The later QueueSpawnLine
            // plays normally, without that reason.
            voice.SkipSpawnLine("reason");
            Engine.Frame();
            Assert.Equal(1, N("Spawn: skipped: reason"));
            voice.QueueSpawnLine();
            Engine.Run(0.5f);
            Assert.Equal(1, N("Spawn: played Filth/"));
        }

        [Fact]
        public void APairSaysItsSpawnLineAtMostOnceIn10Seconds()
        {
            Level("Level 7-2");
            Spawn(EnemyType.Swordsmachine).name = "Swordsmachine AGONY";
            Engine.Run(9.5f);
            // TUNDRA appears 9.5 s after AGONY, inside 10 s, so no second shared line is played.
            Spawn(EnemyType.Swordsmachine).name = "Swordsmachine TUNDRA";
            Engine.Run(1f);
            Assert.Equal(1, N(": played SwordsmachineDual/"));
            // This AGONY comes about 10.5 s after the first line, so the pair speaks again.
            Spawn(EnemyType.Swordsmachine).name = "Swordsmachine AGONY";
            Engine.Run(0.5f);
            Assert.Equal(2, N(": played SwordsmachineDual/"));
        }
    }
}
