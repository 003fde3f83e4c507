using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace UltraVox
{
    // One boss, one voice. Attached through For or ForStandIn; SubtitleController shows who is talking.
    internal class EnemyVoice : MonoBehaviour
    {
        private const float PauseAfterLine = 1f;     // silence after a boss stops talking
        private const float ApproachedDistance = 12f;
        private const float ApproachedCooldown = 20f;
        private const float SpawnLineWait = 3f;     // until this has resolved, the line is just ready to play
        private const float SpawnBusyWait = 1f;     // until then, wait out a line that is still talking
        private const float StatueHandoff = 1.5f;       // window after a statue wakes: Cerberus defers
        private const int MaxSubtitles = 5;
        private const float SpawnFirstLimit = 5f;     // while a boss's spawn line is queued, no other line steals its turn
        private const float DuckedVolume = 0.4f;

        private const string SourceName = "UltraVox Voice";   // the child that carries the voice, kept out of ducking
        private static readonly HashSet<string> Omniscient = new HashSet<string>
        {
            "Minos", "Leviathan", "Geryon", "Centaur", "Wicked", "HellItself",
        };

        private static readonly HashSet<string> DuckOwnSounds = new HashSet<string> { "Mindflayer", "MindflayerMale", "Sisyphus", "Geryon" };
        private static readonly HashSet<string> DeathFromBody = new HashSet<string> { "Geryon" };
        // Types whose chatter comes sooner than the configured interval
        private static readonly Dictionary<string, float> ChatterSooner = new Dictionary<string, float>
        {
            ["V2"] = 2.8f, ["V2Second"] = 2.8f,
        };

        internal static float StatueWokeAt = -100f;
        internal static float IdolAppearedAt = -100f;
        private class TypeState { public EnemyVoice Speaker; public float QuietUntil; }

        // one state per boss type, shared by every instance of it
        private static readonly Dictionary<string, TypeState> types = new Dictionary<string, TypeState>();
        private static TypeState TypeOf(string enemyName)
        {
            // Entries are made on first use and never removed.
            if (!types.TryGetValue(enemyName, out TypeState t)) types[enemyName] = t = new TypeState();
            return t;
        }
        /// <summary>
        /// HideousMass speaks from everywhere only in 1-3, and ShopTerminal only in Endless.
        /// </summary>
        private bool IsOmniscient =>
            Omniscient.Contains(enemyName) || (enemyName == "HideousMass" && VoiceBank.CurrentLevel == "1-3")
            || (enemyName == "ShopTerminal" && VoiceBank.CurrentLevel == "Endless");

        private static GameObject player;
        private EnemyIdentifier eid;
        private bool standIn;              // not an enemy: someone riding a boss's lines
        private string enemyName;          // the type - lines are recorded per type
        private AudioSource source, speaking;
        private float spawnLineUntil = -1f, spawnBusyUntil = -1f;
        private string spawnEvent = "Spawn";     // the event the spawn line is filed under
        private float nextChatter, nextApproached, mutedUntil;
        private int spawnFrame;
        private float spawnNotBefore, spawnFirstUntil = -1f;   // until it resolves, no other line steals its turn at all
        private string skipSpawnReason;
        private bool guardsFerryman;
        private bool waitingForBossBar;
        private string nearEvent;          // a line held for when the player comes near
        private float nearDistance;
        private bool chatterOff;
        private string silentReason;       // why this instance never speaks, if it never could
        private string subtitleColor;      // name of a boss whose colour this one wears (SubtitleColors)
        private readonly Dictionary<AudioSource, float> ducked = new Dictionary<AudioSource, float>();
        public bool Spoke { get; set; }

        private bool Gone => !standIn && (eid == null || eid.dead);

        public static EnemyVoice For(EnemyIdentifier eid)
        {
            var dock = eid.GetComponent<FerrymanFake>();
            if (dock != null) return SpecialMoments.DockFerryman(dock);
            var voice = eid.GetComponent<EnemyVoice>() ?? eid.gameObject.AddComponent<EnemyVoice>();
            // Set up again only when the component now belongs to another enemy
            if (!voice.standIn && voice.eid != eid) voice.Setup(eid, VoiceName(eid));
            return voice;
        }

        // A stand-in is not an enemy: someone else's voice rides with them
        public static EnemyVoice ForStandIn(GameObject obj, string enemyName, System.Action<EnemyVoice> onSetup = null)
        {
            var voice = obj.GetComponent<EnemyVoice>() ?? obj.AddComponent<EnemyVoice>();
            if (!voice.standIn || voice.enemyName != enemyName)
            {
                // This must be set before Setup, which reads standIn for the spawn window and the
                // log line.
                voice.standIn = true;
                voice.Setup(null, enemyName);
                onSetup?.Invoke(voice);
            }
            return voice;
        }

        private void Setup(EnemyIdentifier owner, string name)
        {
            eid = owner; enemyName = name;
            speaking = null;
            foreach (var entry in ducked) if (entry.Key != null) entry.Key.volume = entry.Value;
            ducked.Clear();     // end any duck underway
            chatterOff = false;
            silentReason = owner != null ? SilentReason(owner) : null; // a stand-in never speaks
            if (name == "Idol") IdolAppearedAt = Time.time;
            // Setup opens the spawn-first window at once, so other lines wait up to 5 s even
            // before QueueSpawnLine is called.
            spawnFirstUntil = standIn ? -1f : Time.time + SpawnFirstLimit;
            var voiceChild = transform.Find(SourceName);   // a reused component keeps its voice child
            source = voiceChild != null ? voiceChild.GetComponent<AudioSource>() : null;
            ScheduleChatter();
            VoiceBank.Request(enemyName);
            Report("Voice", "set up on '" + gameObject.name + "'" + (standIn ? " (stand-in)" : "") + (silentReason != null ? " (silent: " + silentReason + ")" : ""));
            // Cleared before DualBosses.SetUp, which may set a colour of its own.
            subtitleColor = null;
            if (owner != null) DualBosses.SetUp(this, owner);
        }

        // Things wearing an EnemyIdentifier that will never speak
        private static string SilentReason(EnemyIdentifier eid)
        {
            switch (eid.enemyType)
            {
                case EnemyType.Wicked:
                    if (eid.GetComponent<Wicked>() == null) return "level script object, not Something Wicked";
                    break;
                case EnemyType.Mindflayer:
                    if (eid.GetComponent<Mindflayer>() == null) return "not a real Mindflayer";
                    break;
                case EnemyType.Centaur:
                    return "part of the Earthmover, which speaks through the level";
            }
            return null;
        }

        private static string VoiceName(EnemyIdentifier eid)
        {
            var flayer = eid.GetComponent<Mindflayer>();
            // The male voice is used for the male mesh, or always when the setting forces it.
            if (flayer != null && ((flayer.smr != null && flayer.maleMesh != null && flayer.smr.sharedMesh == flayer.maleMesh) || Plugin.AlwaysMaleMindflayer.Value))
                return "MindflayerMale";
            // Second V2 fight keeps its voices under a name of its own
            var v2 = eid.GetComponent<V2>();
            if (v2 != null && v2.secondEncounter) return "V2Second";
            return eid.enemyType.ToString();
        }

        // The spawn line is asked for by the script's own call rather than by Awake. It waits until
        // no other line is talking, for at most 3 s.
        public void QueueSpawnLine()
        {
            if (standIn) return; // something else speaks through this one
            // A stored reason applies to one spawn line only.
            string skip = skipSpawnReason;
            skipSpawnReason = null;
            // StatueWokeAt starts at -100, so before any statue wakes the difference is at least
            // 100 s and never falls inside the 1.5 s window.
            if (skip == null && enemyName == "Cerberus" && Time.time - StatueWokeAt < StatueHandoff)
                skip = "woke up from a statue, which already spoke";
            if (skip == null && GetComponent<MinosArm>() != null)
                skip = "the arm in the 2-4 hallway has its own line when it first attacks";
            // Clearing the window frees the other lines at once instead of after 5 s.
            if (skip != null) { Report("Spawn", "skipped: " + skip); spawnFirstUntil = -1f; return; }

            // 8-2's Reaper: hold the line until its boss health bar is up
            if (WaitsForBossBar())
            {
                waitingForBossBar = true;
                spawnFirstUntil = -1f;   // try the other lines meanwhile
                Report("Spawn", "waiting for its boss health bar to appear");
                return;
            }

            StartSpawnLine();
        }

        private void StartSpawnLine()
        {
            // Nothing else is allowed to speak while the spawn line is queued
            spawnFirstUntil = Time.time + SpawnFirstLimit;
            spawnFrame = Time.frameCount;                // not this frame
            spawnLineUntil = Time.time + SpawnLineWait;
            spawnBusyUntil = Time.time + SpawnBusyWait;  // give up waiting for lines that are still talking
        }

        // Something else decided the spawn line would not be heard.
        public void SkipSpawnLine(string reason)
        {
            // An already queued line is cancelled now. Otherwise the reason waits for the next
            // QueueSpawnLine.
            if (spawnLineUntil > 0f) { spawnLineUntil = spawnFirstUntil = -1f; Report(spawnEvent, "skipped: " + reason); }
            else skipSpawnReason = reason;
        }

        // File the spawn line under this event name instead
        public void SpawnAs(string evt) { spawnEvent = evt; }

        /// <summary>
        /// Real time, unlike the other timers, which use scaled game time.
        /// </summary>
        public void DelaySpawnLine(float seconds) { spawnNotBefore = Time.realtimeSinceStartup + seconds; }
        public string EnemyName => enemyName;

        public string SubtitleColor { set { subtitleColor = value; } }

        private bool WaitsForBossBar()
        {
            if (enemyName != "MirrorReaper" || VoiceBank.CurrentLevel != "8-2") return false;
            var bar = GetComponent<BossHealthBar>();
            // A missing or hidden bar keeps the line held until OnBossBarShown.
            return bar == null || !bar.isActiveAndEnabled;
        }

        // Called once the boss health bar is shown
        public void OnBossBarShown()
        {
            if (!waitingForBossBar) return;
            waitingForBossBar = false;
            StartSpawnLine();
        }

        // Nothing may be said for this long
        public void Mute(float seconds) { mutedUntil = Time.time + seconds; }

        // A boss whose chatter timing belongs to the encounter, not to this cooldown loop
        public bool ChatterOff { set { chatterOff = value; } }

        // Hold a line until the player comes near
        public void SayWhenNear(string evt, float distance) { nearEvent = evt; nearDistance = distance; }

        // Returns whether a line played
        public bool Say(string evt, bool interrupt = false, bool routine = false, bool overlap = false, bool cutOff = false)
        {
            // Overlapping or cutting-off lines skip the one-voice-per-type check.
            var why = WhyNot(interrupt, overlap || cutOff);
            // A near-held line waits for its moment: anyone else cutting across it would eat its place for good
            if (why == null && nearEvent != null && evt != nearEvent && !interrupt)
                why = "saves its " + nearEvent + " line for when the player comes near";
            if (why == null && evt != spawnEvent && SpawnComesFirst)
                why = "its spawn line comes first";
            VoiceBank.Line line = null;
            if (why == null)
            {
                line = VoiceBank.Pick(enemyName, evt);
                if (line == null) why = VoiceBank.HasEvent(enemyName, evt) || VoiceBank.HasLine(enemyName, evt) ? "line still loading" : "no lines for this event";
            }
            // Routine calls come every frame while they wait, so their skips are not logged.
            if (why != null) { if (!routine) Report(evt, "skipped: " + why); return false; }
            AudioSource output;
            if (cutOff)
            {
                // One voice at a time: whichever of this type's voices is talking stops
                var owner = TypeOf(enemyName).Speaker;
                // A line of this same instance needs no stop here: Play stops its own source
                // before reuse.
                if (owner != null && owner != this && owner.IsTalking) owner.speaking.Stop();
            }
            if (standIn)
            {
                // A detached source is not reused, so the previous line is stopped by hand
                if (speaking != null) speaking.Stop();
                output = Detached(line);
            }
            else
            {
                // Created on first use and named SourceName, so ducking skips it and a reused
                // component finds it again in Setup.
                if (source == null) source = CreateSource(transform, IsOmniscient);
                output = source;
            }
            Play(output, line);
            // Any played line pushes the next chatter back.
            Report(evt, "played " + line.Clip.name);
            ScheduleChatter();
            return true;
        }

        // A voice that carries on after its boss, speaking where it stands.
        public bool SayDetached(string evt)
        {
            // Interrupting still cannot cut across another instance of this type that is talking.
            var why = WhyNot(true);
            var line = why == null ? VoiceBank.Pick(enemyName, evt) : null;
            if (line == null)
            {
                Report(evt, "skipped: " + (why ?? "no lines for this event, or still loading"));
                return false;
            }

            Play(Detached(line), line);
            Report(evt, "played " + line.Clip.name);
            return true;
        }

        // A line played on a plain output group, scaled by the player's effects volume.
        public void SayOutsideGame(string evt, bool subtitle = true)
        {
            var why = WhyNot(true);
            var line = why == null ? VoiceBank.Pick(enemyName, evt) : null;
            if (line == null)
            {
                Report(evt, "skipped: " + (why ?? "no lines for this event, or still loading"));
                return;
            }

            var src = Detached(line);
            // Without a mixer group the game's mixer applies no effects volume, so it is scaled by
            // hand below.
            src.outputAudioMixerGroup = null;
            Play(src, line, subtitle);
            var mixer = AudioMixerController.Instance;
            // This must come after Play, which sets the volume to Plugin.Volume; with Volume 0.8
            // and sfxVolume 0.5 the line plays at 0.4.
            if (mixer != null) src.volume *= mixer.sfxVolume;
            Report(evt, "played " + line.Clip.name + (subtitle ? "" : " (no subtitle)"));
            // With the game paused the subtitle would not advance: hold it for the length of the clip.
            var shown = subtitle && Time.timeScale == 0f ? NewestSubtitle() : null;
            if (shown != null) StartCoroutine(HoldSubtitle(shown, line.Clip.length));
        }

        // The subtitle just displayed: the newest child of the container.
        private static Subtitle NewestSubtitle()
        {
            var controller = MonoSingleton<SubtitleController>.Instance;
            var container = controller != null ? Traverse.Create(controller).Field<Transform>("container").Value : null;
            var all = container != null ? container.GetComponentsInChildren<Subtitle>() : new Subtitle[0];
            // The last child in hierarchy order is taken as the one just shown.
            return all.Length > 0 ? all[all.Length - 1] : null;
        }

        private static IEnumerator HoldSubtitle(Subtitle subtitle, float seconds)
        {
            // Full alpha keeps the held subtitle visible.
            Traverse.Create(subtitle).Field("currentAlpha").SetValue(1f);
            // Real time, because with timeScale at 0 a scaled WaitForSeconds would never finish.
            yield return new WaitForSecondsRealtime(seconds);
            if (subtitle != null)
            {
                MonoSingleton<SubtitleController>.Instance.NotifyHoldEnd(subtitle);
                Destroy(subtitle.gameObject);
            }
        }

        private AudioSource Detached(VoiceBank.Line line)
        {
            AudioSource src = CreateSource(null, IsOmniscient);
            // The position is set once, so the line stays where the boss was.
            src.transform.position = transform.position;
            // Example: a 3 s clip's object is destroyed after 3.5 s. After that IsTalking reads
            // false, by Unity's null check on destroyed objects.
            Destroy(src.gameObject, line.Clip.length + 0.5f);
            return src;
        }

        public void Report(string evt, string outcome)
        {
            if (Plugin.LogVoiceEvents.Value) Plugin.Log.LogInfo($"{Time.timeSinceLevelLoad,6:0.0}s  {enemyName} #{(eid != null ? eid.GetInstanceID() : gameObject.GetInstanceID())} {evt}: {outcome}");
        }

        private string WhyNot(bool interrupt, bool overlap = false)
        {
            // The first matching reason is the one logged.
            if (!Plugin.Enabled.Value) return "voices are off";
            if (silentReason != null) return silentReason;
            if (!VoiceBank.IsEnabled(enemyName)) return "this enemy is off or has no voice files";
            if (Time.time < mutedUntil) return "muted";
            if (GuardsFerryman) return "Idols guarding the Ferryman stay quiet";
            if (!overlap && !MayTalk(interrupt)) return "another line of this enemy type is playing or just ended";
            return null;
        }

        private bool SpawnComesFirst =>
            // A level can supply its own spawn line under "Spawn@<level>"
            Time.time < spawnFirstUntil && (VoiceBank.HasEvent(enemyName, spawnEvent) || VoiceBank.HasEvent(enemyName, spawnEvent + "@" + VoiceBank.CurrentLevel));

        private bool GuardsFerryman
        {
            get
            {
                // Only a true result is cached; false is checked again each call because the
                // Idol's target can be set later.
                if (guardsFerryman || enemyName != "Idol") return guardsFerryman;
                var idol = GetComponent<Idol>();
                guardsFerryman = idol != null && ((idol.overrideTarget != null && idol.overrideTarget.enemyType == EnemyType.Ferryman) || (idol.target != null && idol.target.enemyType == EnemyType.Ferryman));
                return guardsFerryman;
            }
        }

        // The boss can no longer speak: its line stops
        public void StopTalking(string why)
        {
            if (!IsTalking) return;
            speaking.Stop();
            // Setting QuietUntil to now drops the usual pause after the line.
            TypeOf(enemyName).QuietUntil = Time.time;   // nothing waits on its moment of quiet
            Report("Stop", why);
        }

        // Talks once the current line has stopped, so it cannot start mid-sentence.
        public void SayAfter(string evt, float pause)
        {
            StartCoroutine(SayAfterRoutine(evt, pause));
        }

        private IEnumerator SayAfterRoutine(string evt, float pause)
        {
            yield return new WaitForSeconds(0.2f);
            // Six seconds of game time at most, then it is said anyway.
            float giveUp = Time.time + 6f; // if it never stops, say it anyway
            while (IsTalking && Time.time < giveUp) yield return null;
            yield return new WaitForSeconds(pause);
            // The boss may have died during the wait. Interrupt skips the quiet gap but cannot cut
            // across another instance that is talking.
            if (!Gone) Say(evt, interrupt: true);
        }

        public void OnDeath()
        {
            // A queued spawn line is logged as lost, with whatever would have blocked it.
            if (spawnLineUntil > 0f) { spawnLineUntil = -1f; Report(spawnEvent, "skipped: died before it could speak (" + (WhyNot(interrupt: false) ?? "line still loading") + ")"); }
            // Minos's arm only retreats; its Death line is for Minos himself
            if (GetComponent<MinosArm>() != null) { Report("Death", "skipped: Minos's arm only retreats; its death line is for the boss"); return; }
            if (GetComponent<V2>() != null) { Report("Death", "skipped: V2's knockdown has its own lines"); return; }
            if (enemyName == "Geryon") GeryonImpaled.Died(this);

            // Only types in DeathFromBody speak their death line from the body's own source.
            if (!DeathFromBody.Contains(enemyName))
            {
                // The death line plays where the boss stands, on a source of its own
                if (source != null) source.Stop();
                SayDetached("Death");
                return;
            }

            var why = WhyNot(interrupt: true);
            var line = why == null ? VoiceBank.Pick(enemyName, "Death") : null;
            if (line == null)
            {
                Report("Death", "skipped: " + (why ?? "no lines for this event, or still loading"));
                return;
            }

            if (source == null) source = CreateSource(transform, IsOmniscient);
            Play(source, line);
            Report("Death", "played " + line.Clip.name);
        }

        private void Update()
        {
            if (Gone) return;

            // One guarded step: a throw is logged instead of silencing the voice
            ModLog.Guard("EnemyVoice.Update", () =>
            {
                // The delay is in real time, so it runs out even while the game is paused or
                // slowed. spawnNotBefore starts at 0, which means no delay.
                if (spawnLineUntil > 0f && Time.frameCount > spawnFrame && Time.realtimeSinceStartup >= spawnNotBefore)
                {
                    if (Say(spawnEvent, interrupt: false, routine: true, overlap: false, cutOff: false))
                    {
                        spawnLineUntil = spawnFirstUntil = -1f;
                    }
                    else
                    {
                        // Something else is holding it back: stop waiting after 1 s; 3 s for a line that
                        // is still loading.
                        var block = WhyNot(interrupt: false);
                        if (Time.time > spawnLineUntil || (block != null && Time.time > spawnBusyUntil))
                        {
                            spawnLineUntil = spawnFirstUntil = -1f;
                            // Events the boss never recorded get nothing, matching Say's own skips.
                            if (VoiceBank.HasEvent(enemyName, spawnEvent) || VoiceBank.HasEvent(enemyName, spawnEvent + "@" + VoiceBank.CurrentLevel))
                            {
                                Report(spawnEvent, "skipped: " + (block ?? "line still loading") + $" (gave up after {(block != null ? SpawnBusyWait : SpawnLineWait)} s)");
                            }
                        }
                    }
                }

                if (nearEvent != null && PlayerWithin(nearDistance))
                {
                    var e = nearEvent; nearEvent = null;
                    if (!Say(e, interrupt: true, routine: true, overlap: false, cutOff: false)) nearEvent = e; // stay held while something blocks it
                }

                // Everything below is for enemies in the world: a stand-in never spots or chatters
                if (standIn) return;

                if (Time.time >= nextApproached && VoiceBank.HasEvent(enemyName, "Approached") && PlayerWithin(ApproachedDistance))
                {
                    Say("Approached", interrupt: false, routine: true, overlap: false, cutOff: false);
                    // The cooldown starts whether or not the line played, so a refused Approached
                    // line is not retried for 20 s.
                    nextApproached = Time.time + ApproachedCooldown;
                }

                if (!chatterOff && Time.time >= nextChatter)
                {
                    Say("Chatter", interrupt: false, routine: true, overlap: false, cutOff: false);
                    // This runs after a refused Say too, so chatter waits a full interval and does
                    // not retry every frame.
                    ScheduleChatter();
                }
            });
        }

        public bool IsTalking => speaking != null && speaking.isPlaying;

        private bool MayTalk(bool interrupt)
        {
            var state = TypeOf(enemyName);
            // While a line of this type is playing, only the instance that is speaking may talk,
            // and only when interrupting. Once nobody is talking, interrupt skips the quiet gap.
            if (state.Speaker != null && state.Speaker.IsTalking) return interrupt && state.Speaker == this;
            return interrupt || Time.time >= state.QuietUntil;
        }

        private bool PlayerWithin(float distance)
        {
            if (player == null) player = GameObject.FindWithTag("Player");
            return player != null && Vector3.Distance(player.transform.position, transform.position) < distance;
        }

        private void ScheduleChatter()
        {
            // Types not in the table leave bonus at 0.
            ChatterSooner.TryGetValue(enemyName, out float bonus);
            // Example: with ChatterSeconds 20, V2 gets a span of 17.2 and its next chatter comes
            // 8.6 to 25.8 s later. A setting at or below 1 + bonus is clamped to a span of 1, so
            // 0.5 to 1.5 s.
            float span = Mathf.Max(1f, Plugin.ChatterSeconds.Value - bonus);
            nextChatter = Time.time + Random.Range(span * 0.5f, span * 1.5f);
        }

        private static AudioSource CreateSource(Transform parent, bool omniscient)
        {
            var go = new GameObject(SourceName);
            if (parent != null) go.transform.SetParent(parent, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = omniscient ? 0f : 1f; // heard where the boss is, unless it speaks from everywhere
            src.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff the line is at full volume within 25 m and fades to nothing at
            // 150 m, about half at 87.5 m.
            src.minDistance = 25f;
            src.maxDistance = 150f;
            // No pitch shift when the boss moves.
            src.dopplerLevel = 0f;
            if (omniscient)
            {
                src.bypassReverbZones = true;
                src.reverbZoneMix = 0f;
                src.bypassListenerEffects = true;
            }

            // The voice goes through the game's main mixer group
            var mixer = AudioMixerController.Instance;
            if (mixer != null) src.outputAudioMixerGroup = mixer.allGroup;
            return src;
        }

        private void Play(AudioSource src, VoiceBank.Line line, bool subtitle = true)
        {
            src.Stop();
            src.clip = line.Clip;
            src.volume = Plugin.Volume.Value;
            src.Play();
            speaking = src;
            var state = TypeOf(enemyName);
            state.Speaker = this;
            // The next line of this type waits for this line's end plus a moment of quiet
            state.QuietUntil = Time.time + line.Clip.length + PauseAfterLine;

            if (subtitle && Plugin.Subtitles.Value && line.Subtitle != null)
                ShowSubtitle(SubtitleColors.Paint(subtitleColor ?? enemyName, Path.GetFileNameWithoutExtension(line.Clip.name), line.Subtitle),
                    IsOmniscient ? null : src); // a voice from everywhere has no source position for its subtitle

            // StartCoroutine cannot run on an inactive object, so ducking is skipped there.
            if (DuckOwnSounds.Contains(enemyName) && isActiveAndEnabled) StartCoroutine(DuckWhilePlaying(src));
        }

        // The boss's own sounds are held down while it talks, then put back where they were.
        private IEnumerator DuckWhilePlaying(AudioSource line)
        {
            // Inactive children are ducked too, so they come back at the stored volume.
            foreach (var other in GetComponentsInChildren<AudioSource>(true))
            {
                // Skipping sources already in the map keeps their pre-duck volume on record; a
                // second overlapping line would otherwise store the lowered 0.4× value and later
                // restore to it.
                if (other == null || other.name == SourceName || ducked.ContainsKey(other)) continue;
                ducked[other] = other.volume;
                other.volume *= DuckedVolume;
            }
            while (line != null && line.isPlaying) yield return null;
            if (line != null && speaking != line) yield break; // another line took over: its coroutine owns the restore now
            foreach (var entry in ducked) if (entry.Key != null) entry.Key.volume = entry.Value;
            ducked.Clear();
        }

        private static void ShowSubtitle(string text, AudioSource src)
        {
            var controller = MonoSingleton<SubtitleController>.Instance;
            // Without a controller the line plays with no subtitle.
            if (controller == null) return;
            controller.DisplaySubtitle(text, src, false);
            LimitSubtitles(controller);
        }

        // Keep only the newest subtitles that are not fading out; the rest are sent into their fade.
        private static void LimitSubtitles(SubtitleController controller)
        {
            var container = Traverse.Create(controller).Field<Transform>("container").Value;
            if (container == null) return;
            // Hierarchy order, oldest first; subtitles already fading do not count.
            var shown = container.GetComponentsInChildren<Subtitle>().Where(s => !Traverse.Create(s).Field<bool>("isFadingOut").Value).ToList();
            // Example: with 7 shown, the two oldest are sent into their fade.
            for (int i = 0; i < shown.Count - MaxSubtitles; i++)
            {
                var s = shown[i];
                Traverse.Create(s).Field("isFadingIn").SetValue(false);
                Traverse.Create(s).Field("isFadingOut").SetValue(true);
                controller.NotifyHoldEnd(s);                 // an old subtitle must not keep its hold
                // The rest of a chained subtitle goes on instead of waiting on the faded one.
                if (s.nextInChain != null) s.nextInChain.ContinueChain();
            }
        }
    }
}
