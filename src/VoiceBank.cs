/*
 * Indexes the voice clips embedded as manifest resources by enemy, actor and event, and binds an
 * on/off setting and an actor choice for each enemy. Initialize must run first: it scans resource
 * names, attaches subtitles, sorts lines by number suffix and clears cache folders left by other
 * builds. Request starts a coroutine that copies each clip of the chosen actor to disk and loads
 * it with UnityWebRequest, filling Line.Clip one clip at a time. Pick then picks among loaded
 * clips: event@level lists play in order once per level, and bare events play at random.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace UltraVox
{
    /// <summary>
    /// Voice clips embedded in this assembly as UltraVox/Voices/enemy/actor/event_n.ext,
    /// with an optional subtitles.tsv per enemy.
    /// </summary>
    static class VoiceBank
    {
        /// <summary>
        /// Resource names are compared with this after backslashes become slashes; the rest is
        /// enemy/actor/file.
        /// </summary>
        const string ResourcePrefix = "UltraVox/Voices/";

        static readonly Dictionary<string, Enemy> enemies = new Dictionary<string, Enemy>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by list identity, so each event list remembers its own last random pick across
        /// levels.
        /// </summary>
        static readonly Dictionary<List<Line>, Line> lastPicked = new Dictionary<List<Line>, Line>();
        // Level-specific lines already picked; cleared per level in PreloadScene.
        static readonly HashSet<Line> playedThisLevel = new HashSet<Line>();
        /// <summary>
        /// Folder named after this assembly's module version id; PrepareCache sets it and
        /// ExtractToCache writes into it.
        /// </summary>
        static string cacheDir;

        /// <summary>
        /// Clip stays null until LoadActor fills it, and every readiness and picking check tests
        /// for that.
        /// </summary>
        internal class Line
        {
            public string Resource;
            public string Subtitle;
            public AudioClip Clip;
        }

        class Actor
        {
            public readonly Dictionary<string, List<Line>> Events = new Dictionary<string, List<Line>>(StringComparer.OrdinalIgnoreCase);
            public bool LoadStarted;
        }

        class Enemy
        {
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<string> ActorChoice;
            public readonly Dictionary<string, Actor> Actors = new Dictionary<string, Actor>(StringComparer.OrdinalIgnoreCase);
        }

        public static int EnemyCount { get { return enemies.Count; } }

        /// <summary>
        /// Must run before the other members, since ChosenActor reads the settings bound here and
        /// ExtractToCache needs cacheDir.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            Assembly assembly = typeof(VoiceBank).Assembly;
            Dictionary<string, Dictionary<string, string>> subtitles = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                string name = resource.Replace('\\', '/');
                if (!name.StartsWith(ResourcePrefix)) continue;

                // enemy/actor/file, or enemy/subtitles.tsv
                string[] parts = name.Substring(ResourcePrefix.Length).Split('/');
                // Example: Enemy/Actor/Hit_2.ogg splits into three parts, while
                // Enemy/subtitles.tsv splits into two.
                if (parts.Length == 2 && parts[1].Equals("subtitles.tsv", StringComparison.OrdinalIgnoreCase))
                {
                    subtitles[parts[0]] = ReadSubtitles(assembly, resource);
                    continue;
                }
                // Deeper or shallower paths are logged and skipped, as is a two-part file other
                // than subtitles.tsv.
                if (parts.Length != 3) { Plugin.Log.LogWarning("Ignoring voice file in unexpected place: " + name); continue; }

                Enemy enemy;
                if (!enemies.TryGetValue(parts[0], out enemy)) enemies[parts[0]] = enemy = new Enemy();
                Actor actor;
                if (!enemy.Actors.TryGetValue(parts[1], out actor)) enemy.Actors[parts[1]] = actor = new Actor();

                // Example: Hit_2 and Hit_10 both go under Hit, and Boot@5-3_1 goes under Boot@5-3.
                string eventName = EventName(Path.GetFileNameWithoutExtension(parts[2]));
                List<Line> lines;
                if (!actor.Events.TryGetValue(eventName, out lines)) actor.Events[eventName] = lines = new List<Line>();
                lines.Add(new Line { Resource = resource });
            }

            foreach (KeyValuePair<string, Enemy> pair in enemies.OrderBy(p => p.Key))
            {
                string enemyName = pair.Key;
                Enemy enemy = pair.Value;
                // An enemy is only created while a line is added, so it has at least one actor,
                // and actors[0] is a valid default; the value list limits the setting to existing
                // actors.
                string[] actors = enemy.Actors.Keys.OrderBy(a => a).ToArray();
                enemy.Enabled = config.Bind("Enemies", enemyName, true, "Play voice lines for " + enemyName + ".");
                enemy.ActorChoice = config.Bind("Actors", enemyName, actors[0],
                    new ConfigDescription("Which voice actor to use for " + enemyName + ".", new AcceptableValueList<string>(actors)));

                Dictionary<string, string> sub;
                subtitles.TryGetValue(enemyName, out sub);
                foreach (Actor actor in enemy.Actors.Values)
                    foreach (List<Line> lines in actor.Events.Values)
                    {
                        // Sorted by number suffix, so Hit_2 comes before Hit_10 and level lines
                        // play in that order; a missing or non-numeric suffix sorts as 0.
                        lines.Sort(delegate (Line a, Line b) { return TakeNumber(a).CompareTo(TakeNumber(b)); });
                        foreach (Line line in lines)
                        {
                            string text;
                            // Subtitles are keyed by file stem, such as Hit_2, so every actor of
                            // an enemy shares that enemy's table.
                            if (sub != null && sub.TryGetValue(Path.GetFileNameWithoutExtension(ShortName(line.Resource)), out text))
                                line.Subtitle = text;
                        }
                    }
            }

            // Clips are not extracted here, only when an actor loads.
            PrepareCache(assembly);
        }

        public static bool IsEnabled(string enemyName)
        {
            Enemy enemy;
            return enemies.TryGetValue(enemyName, out enemy) && enemy.Enabled.Value;
        }

        public static bool HasEvent(string enemyName, string evt)
        {
            // Numbered names such as Hit_2 are never keys, so they return false here; HasLine
            // handles them.
            Actor actor = ChosenActor(enemyName);
            return actor != null && actor.Events.ContainsKey(evt);
        }

        /// <summary>True once every clip of the chosen actor has loaded, or when there is no such actor.</summary>
        public static bool IsLoaded(string enemyName)
        {
            Actor actor = ChosenActor(enemyName);
            // A line that failed to load keeps a null Clip, so its actor never reports loaded; an
            // unknown enemy counts as loaded.
            return actor == null || actor.Events.Values.All(lines => lines.All(l => l.Clip != null));
        }

        /// <summary>Whether the current level has its own version of the event with a line not played yet.</summary>
        public static bool HasUnplayedLevelLine(string enemyName, string evt)
        {
            Actor actor = ChosenActor(enemyName);
            List<Line> lines;
            // Lines that haven't loaded still count as unplayed, so this can be true before any of
            // them can play.
            return actor != null && actor.Events.TryGetValue(evt + "@" + CurrentLevel, out lines)
                && lines.Any(l => !playedThisLevel.Contains(l));
        }

        public static bool HasLine(string enemyName, string evt)
        {
            // Example: Hit_2 looks in the Hit list for a resource whose stem is Hit_2; a name
            // without an underscore, or starting with one, gives false.
            int cut = evt.LastIndexOf('_');
            Actor actor = ChosenActor(enemyName);
            List<Line> lines;
            return cut > 0 && actor != null && actor.Events.TryGetValue(evt.Substring(0, cut), out lines)
                && lines.Any(l => Path.GetFileNameWithoutExtension(l.Resource) == evt);
        }

        /// <summary>The scene name without its "Level " prefix; empty when there is no scene.</summary>
        internal static string CurrentLevel
        {
            get
            {
                string scene = SceneHelper.CurrentScene ?? "";
                // Example: "Level 5-3" gives "5-3", while "Endless" stays as it is.
                return scene.StartsWith("Level ") ? scene.Substring("Level ".Length) : scene;
            }
        }

        /// <summary>Starts loading the chosen actor's clips in the background unless that has already started.</summary>
        public static void Request(string enemyName)
        {
            // Uses the actor chosen right now; a different choice made later stays unloaded until
            // requested again, which Pick does by itself.
            Actor actor = ChosenActor(enemyName);
            if (actor == null || actor.LoadStarted) return;
            actor.LoadStarted = true;
            // The coroutine loads one clip at a time over several frames.
            Plugin.Instance.StartCoroutine(LoadActor(enemyName, actor));
        }

        /// <summary>Everything in the scene that might talk gets its voice loading now.</summary>
        public static void PreloadScene()
        {
            // Starts a fresh play-once record for all level-specific lines.
            playedThisLevel.Clear();
            foreach (EnemyIdentifier enemy in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>(true))
            {
                // Enemy types are requested by their enum name, and two types also load a second
                // voice.
                Request(enemy.enemyType.ToString());
                if (enemy.enemyType == EnemyType.Mindflayer) Request("MindflayerMale");
                if (enemy.enemyType == EnemyType.V2) Request("V2Second");
            }
        }

        /// <summary>Picks a loaded line for the event: the current level's own lines first,
        /// in order, then the bare event at random (never the same one twice in a row),
        /// and an event with a number suffix plays exactly that clip.</summary>
        public static Line Pick(string enemyName, string evt)
        {
            Actor actor = ChosenActor(enemyName);
            if (actor == null) return null;
            // A first pick starts loading but still finds no Clip set, so it returns null.
            if (!actor.LoadStarted) Request(enemyName);

            List<Line> specific;
            if (actor.Events.TryGetValue(evt + "@" + CurrentLevel, out specific))
            {
                // The level's own lines play in order, each once per level.
                Line next = specific.FirstOrDefault(l => !playedThisLevel.Contains(l));
                if (next != null && next.Clip != null)
                {
                    playedThisLevel.Add(next);
                    return next;
                }
            }

            List<Line> lines;
            // A bare event takes over once the level's list is used up or not ready; without a
            // bare event, the level's list is picked from at random.
            if (specific == null || actor.Events.ContainsKey(evt))
            {
                if (!actor.Events.TryGetValue(evt, out lines))
                {
                    // With neither list, a numbered name like Hit_2 plays exactly that loaded clip
                    // from the Hit list and leaves lastPicked alone.
                    int cut = evt.LastIndexOf('_');
                    List<Line> group;
                    return cut > 0 && actor.Events.TryGetValue(evt.Substring(0, cut), out group)
                        ? group.FirstOrDefault(l => l.Clip != null && Path.GetFileNameWithoutExtension(l.Resource) == evt)
                        : null;
                }
            }
            else
            {
                lines = specific;
            }

            Line last;
            lastPicked.TryGetValue(lines, out last);
            // Excludes the last pick unless it is the only line. Example: A, B and C loaded with
            // last pick A gives B and C; if only A has loaded among several, nothing plays.
            List<Line> candidates = lines.Where(l => l.Clip != null && (l != last || lines.Count == 1)).ToList();
            if (candidates.Count == 0) return null;

            // The int overload excludes the upper bound, so every candidate index is possible.
            Line picked = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            lastPicked[lines] = picked;
            return picked;
        }

        static Actor ChosenActor(string enemyName)
        {
            Enemy enemy;
            if (!enemies.TryGetValue(enemyName, out enemy)) return null;
            Actor actor;
            // If the configured name isn't one of this enemy's actors, the first actor in
            // dictionary order is used.
            return enemy.Actors.TryGetValue(enemy.ActorChoice.Value, out actor) ? actor : enemy.Actors.Values.First();
        }

        /// <summary>
        /// A failed request is logged and leaves that Clip null; the final count includes only the
        /// clips that loaded.
        /// </summary>
        static IEnumerator LoadActor(string enemyName, Actor actor)
        {
            int loaded = 0;
            foreach (Line line in actor.Events.Values.SelectMany(l => l))
            {
                string path = ExtractToCache(line.Resource);
                // Anything not ending in .ogg is loaded as WAV.
                AudioType type = path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS : AudioType.WAV;
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.Log.LogWarning("Could not load " + ShortName(line.Resource) + ": " + request.error);
                        continue;
                    }
                    line.Clip = DownloadHandlerAudioClip.GetContent(request);
                    // Named enemy/actor/file for logs.
                    line.Clip.name = ShortName(line.Resource);
                    loaded++;
                }
            }
            Plugin.Log.LogInfo("Loaded " + loaded + " voice lines for " + enemyName);
        }

        /// <summary>Each build keeps its own cache folder; folders left by other builds are removed.</summary>
        static void PrepareCache(Assembly assembly)
        {
            string root = Path.Combine(BepInEx.Paths.CachePath, "UltraVox");
            string stamp = assembly.ManifestModule.ModuleVersionId.ToString("N");
            cacheDir = Path.Combine(root, stamp);
            // Nothing to clear on a first run; ExtractToCache creates the folders later.
            if (!Directory.Exists(root)) return;
            foreach (string old in Directory.GetDirectories(root))
            {
                // Each build has its own module version id, so only the current build's folder is
                // kept.
                if (Path.GetFileName(old) == stamp) continue;
                try { Directory.Delete(old, true); } catch (Exception e) { Plugin.Log.LogWarning("Could not clear old voice cache " + old + ": " + e.Message); }
            }
        }

        /// <summary>UnityWebRequest wants a path on disk, so the clips go out once and stay.</summary>
        static string ExtractToCache(string resource)
        {
            // Example: Enemy/Actor/Hit_2.ogg becomes cacheDir/Enemy/Actor/Hit_2.ogg.
            string path = Path.Combine(cacheDir, ShortName(resource).Replace('/', Path.DirectorySeparatorChar));
            // Reuses a file already extracted into this build's folder instead of writing it
            // again.
            if (File.Exists(path)) return path;

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Stream input = typeof(VoiceBank).Assembly.GetManifestResourceStream(resource))
            using (FileStream output = File.Create(path))
                input.CopyTo(output);
            return path;
        }

        static Dictionary<string, string> ReadSubtitles(Assembly assembly, string resource)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int tab = line.IndexOf('\t');
                    // Format is key, tab, text. Lines with no tab, an empty key or a leading # are
                    // skipped, and later duplicates overwrite earlier ones.
                    if (tab <= 0 || line.StartsWith("#")) continue;
                    result[line.Substring(0, tab).Trim()] = line.Substring(tab + 1).Trim();
                }
            }
            return result;
        }

        /// <summary>GrenadelauncherEnemy_5 -> GrenadelauncherEnemy</summary>
        static string EventName(string fileName)
        {
            int cut = fileName.LastIndexOf('_');
            // Strips only an all-digit suffix: Hit_2 gives Hit and Hit_x stays Hit_x, but Hit_
            // gives Hit because an empty suffix passes All.
            return cut > 0 && fileName.Substring(cut + 1).All(char.IsDigit) ? fileName.Substring(0, cut) : fileName;
        }

        static int TakeNumber(Line line)
        {
            string stem = Path.GetFileNameWithoutExtension(ShortName(line.Resource));
            int cut = stem.LastIndexOf('_');
            int n;
            return cut > 0 && int.TryParse(stem.Substring(cut + 1), out n) ? n : 0;
        }

        static string ShortName(string resource)
        {
            // Every stored resource starts with ResourcePrefix, so the cut always lands after it.
            return resource.Replace('\\', '/').Substring(ResourcePrefix.Length);
        }
    }
}
