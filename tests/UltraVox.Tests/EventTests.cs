/*
 * Checks how the plugin turns calls on the game's enemy components into voice lines, and how it
 * logs each decision to play or skip. Each test spawns enemies with a game component added and
 * advances engine time. It then calls the game's methods and reads the log back per enemy and
 * event. Lines are picked out by the instance ID of the enemy's EnemyIdentifier. The cases cover
 * subtitles and their colour, ducking of an enemy's own sounds, choice of voice, level-specific
 * skips, delays, chance, death, and overlap between enemies of one type.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltraVox.Tests
{
    public class EventTests : PluginTest
    {
        public EventTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The component goes on the spawned enemy's object, so GetComponent on it finds that
        /// enemy's EnemyIdentifier.
        /// </summary>
        static T Add<T>(EnemyType type) where T : Component
        {
            return Spawn(type).gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Log lines name an enemy by this ID, which tells apart two enemies of the same type.
        /// </summary>
        static int Id(Component c)
        {
            return c.GetComponent<EnemyIdentifier>().GetInstanceID();
        }

        // This enemy's log lines for one event, oldest first.
        string[] Of(Component c, string evt)
        {
            // Matching is by substring, so " #5 Punch" would also match a PunchMiss line; callers
            // that need one exact event end its name with a colon.
            return Lines($" #{Id(c)} {evt}").ToArray();
        }

        string Said(Component c, string evt)
        {
            // Empty when the enemy logged nothing for the event.
            return Of(c, evt).LastOrDefault() ?? "";
        }

        // "played" or the skip reason of each.
        string[] Outcomes(Component c, string evt)
        {
            // The reason is everything after the 9 characters of "skipped: ", so "... skipped:
            // muted" gives "muted".
            return Of(c, evt).Select(l => l.Contains(": played") ? "played" : l.Substring(l.IndexOf("skipped: ") + 9)).ToArray();
        }

        const string Busy = "another line of this enemy type is playing or just ended";

        [Fact]
        public void EventTableRowsSpeakFromTheGamesMethods()
        {
            Level("Level 1-1");
            var cleaner = Add<Streetcleaner>(EnemyType.Streetcleaner);
            var drone = Add<Drone>(EnemyType.Drone);
            var geryon = Add<Geryon>(EnemyType.Geryon);
            var tank = Add<Guttertank>(EnemyType.Guttertank);
            var filth = Add<EnemyShotgun>(EnemyType.Filth);
            Engine.Run(4f);
            cleaner.DeflectShot();
            drone.Enrage();
            // The second Enrage logs no Enraged line at all.
            drone.Enrage();
            filth.Fire();
            // Geryon gets no call; lowering its health to 5 is the only act before its Enraged
            // line.
            geryon.GetComponent<Enemy>().health = 5f;
            // Seeding the shared generator makes the chance rolls repeatable.
            Random.InitState(1);
            tank.PunchStop();
            Engine.Run(0.5f);
            // PunchMiss has not played 0.5 s after PunchStop, but it has by 1.8 s, given the
            // single "PunchMiss: played" line.
            Assert.Empty(Of(tank, "PunchMiss"));
            Engine.Run(0.3f);
            // After TargetBeenHit, the next PunchStop plays PunchHit and fails PunchMiss's
            // condition.
            tank.TargetBeenHit();
            tank.PunchStop();
            Engine.Run(1f);
            Assert.Contains("played Streetcleaner/Placeholder/Blocking_1.wav", Said(cleaner, "Blocking"));
            Assert.Contains("played Drone/", Assert.Single(Of(drone, "Enraged")));
            Assert.Contains("played Geryon/", Assert.Single(Of(geryon, "Enraged")));
            Assert.Single(Lines("PunchMiss: played"));
            Assert.Contains("condition not met", Said(tank, "PunchMiss"));
            Assert.Contains("played", Said(tank, "PunchHit"));
            // Firing the shotgun on a Filth logs no ThrowShoot line.
            Assert.Empty(Lines("ThrowShoot"));
        }

        [Fact]
        public void PlayedLinesShowSubtitlesInTheVoicesColour()
        {
            Level("Level 1-1");
            var cleaner = Add<Streetcleaner>(EnemyType.Streetcleaner);
            Spawn(EnemyType.Drone);
            Engine.Run(5f);
            // The Streetcleaner's spawn subtitle is coloured D76400; the Drone's subtitle shows
            // plain text.
            Assert.Single(Lines("Log: Subtitle: <color=#D76400>[Spawn_1]</color>"));
            Assert.Single(Lines("Log: Subtitle: [Spawn_1]"));
            var controller = SubtitleController.Instance;
            for (int i = 0; i < 6; i++)
                controller.DisplaySubtitle("game " + i, null, false);
            cleaner.DeflectShot();
            var shown = controller.container.GetComponentsInChildren<Subtitle>();
            // Of seven subtitles, the two oldest are fading out, which leaves five shown.
            Assert.Equal(new[] { true, true, false, false, false, false, false }, shown.Select(s => s.isFadingOut));
            Assert.Equal("<color=#D76400>[Blocking_1]</color>", shown[6].text);
            Engine.Run(2.5f);
            bool old = Plugin.ColoredSubtitles.Value;
            Plugin.ColoredSubtitles.Value = false;
            // The setting is shared by all tests, so the finally block restores it even if the
            // call throws.
            try
            {
                cleaner.DeflectShot();
            }
            finally
            {
                Plugin.ColoredSubtitles.Value = old;
            }
            Assert.Single(Lines("Log: Subtitle: [Blocking_1]"));
        }

        [Fact]
        public void MindflayerDucksItsOwnSoundsWhileItTalks()
        {
            Level("Level 1-1");
            var flayer = Add<Mindflayer>(EnemyType.Mindflayer);
            var hum = new GameObject("Hum").AddComponent<AudioSource>();
            hum.transform.SetParent(flayer.transform, false);
            hum.volume = 0.5f;
            Engine.Run(4f);
            flayer.Enrage();
            Assert.Contains("played Mindflayer/", Said(flayer, "Enraged"));
            // 0.5 × 0.4 = 0.2: while the Mindflayer talks, audio sources under it keep 40% of
            // their volume, but its own voice source stays at the plugin's Volume.
            Assert.Equal(0.2f, hum.volume, 3);
            Assert.Equal(Plugin.Volume.Value, flayer.transform.Find("UltraVox Voice").GetComponent<AudioSource>().volume);
            Engine.Run(1.5f);
            // The hum is back at 0.5 after 1.5 s.
            Assert.Equal(0.5f, hum.volume, 3);
        }

        [Fact]
        public void MaleMindflayerSpeaksWithTheMaleVoice()
        {
            Level("Level 1-1");
            var male = Add<Mindflayer>(EnemyType.Mindflayer);
            // A renderer whose sharedMesh is the maleMesh makes this Mindflayer speak with the
            // male voice.
            male.smr = male.gameObject.AddComponent<SkinnedMeshRenderer>();
            male.smr.sharedMesh = male.maleMesh = new Mesh();
            Engine.Run(3f);
            bool old = Plugin.AlwaysMaleMindflayer.Value;
            Plugin.AlwaysMaleMindflayer.Value = true;
            Mindflayer forced;
            try
            {
                forced = Add<Mindflayer>(EnemyType.Mindflayer);
                // The frame runs inside the try block, so the new Mindflayer's first frame still
                // sees the setting switched on.
                Engine.Frame();
            }
            finally
            {
                Plugin.AlwaysMaleMindflayer.Value = old;
            }
            Engine.Run(1f);
            Assert.Contains("played MindflayerMale/Placeholder/Spawn_1.wav", Said(male, "Spawn"));
            Assert.Contains("played MindflayerMale/Placeholder/Spawn_1.wav", Said(forced, "Spawn"));
        }

        [Fact]
        public void SmallEnemyMoments()
        {
            Level("Level 2-4");
            var arm = Add<MinosArm>(EnemyType.Minos);
            var tank = Add<Guttertank>(EnemyType.Guttertank);
            // With punchOnSpawn, the tank's Spawn line and its first Tripped line are skipped as
            // muted, and the later Tripped line plays.
            tank.punchOnSpawn = true;
            var sentry = Add<Turret>(EnemyType.Turret);
            sentry.GetComponent<EnemyIdentifier>().target = new EnemyTarget();
            sentry.hasVision = true;
            Engine.Run(2f);
            arm.SlamDown();
            tank.FallImpact();
            sentry.hasVision = false;
            Engine.Run(0.9f);
            // SightLost has not been logged 0.9 s after sight is lost, but it has by 1.1 s.
            // Regaining sight for one frame and losing it again adds no second line.
            Assert.Empty(Of(sentry, "SightLost"));
            Engine.Run(0.2f);
            sentry.hasVision = true;
            Engine.Frame();
            sentry.hasVision = false;
            arm.SlamLeft();
            Engine.Run(2f);
            tank.FallImpact();
            arm.GetComponent<EnemyIdentifier>().Death(false);
            // In 2-4, Minos's arm skips its spawn and death lines, and its two slams give a single
            // Chatter_4.
            Assert.Contains("skipped: the arm in the 2-4 hallway", Said(arm, "Spawn"));
            Assert.Contains("played Minos/", Assert.Single(Of(arm, "Chatter_4")));
            Assert.Contains("skipped: Minos's arm only retreats", Said(arm, "Death"));
            Assert.Contains("skipped: muted", Said(tank, "Spawn"));
            Assert.Equal(new[] { "muted", "played" }, Outcomes(tank, "Tripped"));
            Assert.Contains("played Turret/", Assert.Single(Of(sentry, "SightLost")));

            Level("Level 8-2");
            var reaper = Spawn(EnemyType.MirrorReaper);
            var bar = reaper.gameObject.AddComponent<BossHealthBar>();
            bar.enabled = false;
            Engine.Run(4f);
            // While the boss bar is disabled, the MirrorReaper's spawn line waits; once the bar is
            // enabled, the line plays within half a second.
            Assert.Contains("waiting for its boss health bar", Said(reaper, "Spawn"));
            bar.enabled = true;
            Engine.Run(0.5f);
            Assert.Contains("played MirrorReaper/", Said(reaper, "Spawn"));
        }

        [Fact]
        public void RowsApplyWhenAfterChanceAndSkipTheDead()
        {
            Level("Level 7-4");
            var idol = Add<Idol>(EnemyType.Idol);
            var filth = Add<ZombieMelee>(EnemyType.Filth);
            var tank = Add<Guttertank>(EnemyType.Guttertank);
            var dying = Add<Guttertank>(EnemyType.Guttertank);
            var loose = new GameObject("Loose").AddComponent<Streetcleaner>();
            Engine.Frame();
            idol.ChangeTarget();
            Engine.Run(4f);
            Random.InitState(1);
            idol.ChangeTarget();
            // The first ChangeTarget, one frame after spawning, fails the condition; the call
            // after four seconds plays.
            Assert.Equal(new[] { "condition not met", "played" }, Outcomes(idol, "Protecting"));
            Random.InitState(7);
            for (int i = 0; i < 40; i++)
                filth.Swing();
            // With seed 7, 40 swings give 14 to 26 chance skips, that is about half, give or take
            // six; the count is taken over the whole log.
            Assert.InRange(Lines("skipped by chance").Count, 14, 26);
            tank.FallImpact();
            Random.InitState(1);
            tank.PunchStop();
            Random.InitState(1);
            dying.PunchStop();
            // This tank dies after PunchStop and before FallImpact, and then logs neither
            // PunchMiss nor Tripped.
            dying.GetComponent<EnemyIdentifier>().Death(false);
            dying.FallImpact();
            Engine.Run(1.2f);
            // The living tank's PunchMiss plays between 1.2 s and 1.8 s after its PunchStop.
            Assert.Empty(Lines("PunchMiss: played"));
            Engine.Run(0.6f);
            Assert.Contains("played", Said(tank, "PunchMiss"));
            Assert.Empty(Of(dying, "PunchMiss:"));
            Assert.Empty(Of(dying, "Tripped"));
            loose.DeflectShot();
            // A Streetcleaner on an object without an enemy logs a warning naming the method and
            // the event.
            Assert.Single(Lines("Warning: Streetcleaner.DeflectShot: no enemy found for 'Blocking'"));
        }

        [Fact]
        public void InterruptOverlapAndCutOff()
        {
            Level("Level 1-1");
            var f1 = Add<Ferryman>(EnemyType.Ferryman);
            var f2 = Add<Ferryman>(EnemyType.Ferryman);
            var c1 = Add<StatueBoss>(EnemyType.Cerberus);
            var c2 = Add<StatueBoss>(EnemyType.Cerberus);
            var t1 = Add<Turret>(EnemyType.Turret);
            var t2 = Add<Turret>(EnemyType.Turret);
            t2.GetComponent<EnemyIdentifier>().target = new EnemyTarget();
            t2.hasVision = true;
            Engine.Run(4f);
            f1.LightningBoltWindup();
            f2.LightningBoltWindup();
            f2.GotParried();
            // f2's lines arrive while f1's Lightning is playing, so both are skipped as busy; f1's
            // own Parried still plays.
            f1.GotParried();
            c1.Enrage();
            // Unlike the Ferrymen, both Cerberus statues play their Enraged line.
            c2.Enrage();
            t2.hasVision = false;
            Engine.Run(0.5f);
            // t1's Kick plays at 0.5 s and t2's SightLost plays by 1.1 s; by then t1's voice
            // source has stopped.
            t1.Kick();
            Engine.Run(0.6f);
            Assert.Contains("played", Said(t1, "Kick"));
            Assert.Contains("played", Said(t2, "SightLost"));
            Assert.False(t1.transform.Find("UltraVox Voice").GetComponent<AudioSource>().isPlaying);
            // On f2's second try at 1.1 s, Lightning is still busy, but Parried now plays.
            f2.LightningBoltWindup();
            f2.GotParried();
            Assert.Contains("played", Said(f1, "Lightning"));
            Assert.Contains("played", Said(f1, "Parried"));
            Assert.Equal(new[] { Busy, Busy }, Outcomes(f2, "Lightning"));
            Assert.Equal(new[] { Busy, "played" }, Outcomes(f2, "Parried"));
            Assert.Contains("played", Said(c1, "Enraged"));
            Assert.Contains("played", Said(c2, "Enraged"));
        }
    }
}
