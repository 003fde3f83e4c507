using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace UltraVox;

// Paired bosses share one spawn line, said by a randomly picked half of the
// pair, and each half has its own line for going down.
internal static class DualBosses
{
    const string Red = "DualRed";
    const string Blue = "DualBlue";
    // How long to wait, once the first of a pair is set up, for its partner.
    const float PartnerWait = 0.3f;

    // how long the spawn line keeps trying to be said
    const float LoadingWait = 3f;
    const float SpawnQuiet = 3f;

    // identified partners
    class Boss { public string Pair; public int Number; public string Color; }
    /// <summary>
    /// Keys are upper case because both names are upper-cased before matching. The first key that
    /// matches wins.
    /// </summary>
    static readonly Dictionary<string, Boss> Named = new()
    {
        ["AGONY"] = new Boss { Pair = "SwordsmachineDual",  Number = 1, Color = Red },
        ["TUNDRA"] = new Boss { Pair = "SwordsmachineDual", Number = 2, Color = Blue },
        ["ANGRY"] = new Boss { Pair = "SisyphusDual",        Number = 1, Color = Red },
        ["RUDE"] = new Boss { Pair = "SisyphusDual",         Number = 2, Color = Blue },
        ["AGONIS"]    = new Boss { Pair = "FerrymanDual",       Number = 1, Color = Red },
        ["RUDRAKSHA"] = new Boss { Pair = "FerrymanDual",       Number = 2, Color = Blue },
    };

    static readonly Dictionary<EnemyIdentifier, Boss> present = new();
    static readonly Dictionary<string, float> spawnSaidAt = new();
    static readonly HashSet<string> spawnPending = new();
    /// <summary>
    /// This is measured from when the line starts. A pair set up at 5 s speaks at 5.3 s, so a
    /// repeat set-up at 15 s is only 9.7 s later and stays quiet.
    /// </summary>
    const float SpawnAgainAfter = 10f; // after the pair

    /// <summary>
    /// Drops the last scene's bosses and timers. It then requests pair voices for bosses already
    /// placed, inactive ones included.
    /// </summary>
    public static void OnSceneLoaded()
    {
        present.Clear();
        spawnSaidAt.Clear();
        spawnPending.Clear();
        foreach (EnemyIdentifier eid in Object.FindObjectsOfType<EnemyIdentifier>(true))
        {
            Boss boss = Identify(eid);
            if (boss != null) VoiceBank.Request(boss.Pair);
        }
    }

    // by the quoted name on the boss health bar, or the end of the object's name
    static Boss Identify(EnemyIdentifier eid)
    {
        BossHealthBar bar = eid.GetComponent<BossHealthBar>();
        // A missing bar or name becomes "", which holds no quoted key, so the object's name
        // decides.
        string barName = bar != null && bar.bossName != null ? bar.bossName.ToUpperInvariant() : "";
        string objectName = eid.name.ToUpperInvariant();
        foreach (KeyValuePair<string, Boss> kv in Named)
            if (barName.Contains("\"" + kv.Key + "\"") || objectName.EndsWith(" " + kv.Key))
                return kv.Value;
        return null;
    }

    public static void SetUp(EnemyVoice voice, EnemyIdentifier eid)
    {
        Boss boss = Identify(eid);
        if (boss == null) return;
        voice.SubtitleColor = boss.Color;
        voice.SkipSpawnLine("one of the dual bosses says the pair's spawn line");
        present[eid] = boss;
        VoiceBank.Request(boss.Pair);
        voice.Report("Clue", $"dual boss: {boss.Pair} #{boss.Number}");

        // An existing watcher is reused, so repeated set-up never stacks two on one boss.
        if (!eid.TryGetComponent(out DownWatch watch))
            watch = eid.gameObject.AddComponent<DownWatch>();
        watch.Voice = voice;
        watch.Eid = eid;
        watch.Boss = boss;

        // One spawn line per pair, and not again within SpawnAgainAfter seconds.
        if ((!spawnSaidAt.TryGetValue(boss.Pair, out float saidAt)
                || Time.time - saidAt >= SpawnAgainAfter) && spawnPending.Add(boss.Pair))
            Plugin.Instance.StartCoroutine(SpawnLine(boss.Pair));
    }

    /// <summary>
    /// The wait gives the partner time to register in present. Meanwhile spawnPending keeps it from
    /// starting a second coroutine.
    /// </summary>
    static IEnumerator SpawnLine(string pair)
    {
        yield return new WaitForSeconds(PartnerWait);
        // The time is stamped before checking who lives, so the cooldown starts even when nobody
        // speaks.
        spawnPending.Remove(pair);
        spawnSaidAt[pair] = Time.time;

        // Live pair members only.
        List<EnemyIdentifier> live = new();
        foreach (KeyValuePair<EnemyIdentifier, Boss> kv in present)
            if (kv.Value.Pair == pair && Alive(kv.Key)) live.Add(kv.Key);
        if (live.Count == 0) yield break;

        // A random half says its line through a stand-in while both keep quiet.
        EnemyIdentifier speaker = live[Random.Range(0, live.Count)];
        foreach (EnemyIdentifier eid in live) EnemyVoice.For(eid).Mute(SpawnQuiet);
        EnemyVoice voice = StandIn(speaker, present[speaker]);

        // Say is retried every frame while it returns false, for at most LoadingWait seconds.
        float giveUp = Time.time + LoadingWait;
        while (!voice.Say($"Spawn_{present[speaker].Number}", true, Time.time < giveUp, false, false)
               && Time.time < giveUp)
            yield return null;
    }

    /// <summary>
    /// Unity's null comparison also counts a destroyed enemy as gone.
    /// </summary>
    static bool Alive(EnemyIdentifier eid) => eid != null && !eid.dead;

    const float DownQuiet = 4f;

    // stand-ins so the line can play without the boss's own voice
    static EnemyVoice StandIn(EnemyIdentifier eid, Boss boss)
    {
        GameObject go = new("UltraVox " + boss.Pair);
        go.transform.position = eid.transform.position;
        Object.Destroy(go, 15f);
        EnemyVoice voice = EnemyVoice.ForStandIn(go, boss.Pair);
        voice.SubtitleColor = boss.Color;
        return voice;
    }

    // Says the half's Down line once each time its health runs out while its
    // symbiote is still alive.
    class DownWatch : MonoBehaviour
    {
        public EnemyVoice Voice;
        public EnemyIdentifier Eid;
        public Boss Boss;
        Enemy enemy;
        bool down;

        void Start() => enemy = GetComponent<Enemy>();

        void Update()
        {
            if (enemy == null || Eid == null || Eid.dead) return;
            // Health gone while the symbiote still has health means this half is downed, not dead.
            bool statued = enemy.health <= 0f && enemy.symbiote != null
                && enemy.symbiote.health > 0f;
            // down is set only after the line and cleared once health returns, so each downing
            // speaks once.
            if (statued && !down)
            {
                Voice.StopTalking("its downed line plays instead");
                Voice.Mute(DownQuiet);
                StandIn(Eid, Boss).Say($"Down_{Boss.Number}", true);
            }
            if (enemy.health > 0f)
            {
                down = false;
                return;
            }
            if (statued) down = true;
        }
    }
}
