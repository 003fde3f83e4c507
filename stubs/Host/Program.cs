// The start, standing in for the BepInEx loader and the game: it loads the plug-in, builds a
// level with the game's singletons and the named enemies, and runs its frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraVox.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Paths.BepInExRootPath = Path.GetFullPath("BepInEx");
            BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            LoadPlugin();
            LoadLevel(args.Length > 0 ? args[0] : "Level 1-1");
            var enemies = new List<EnemyIdentifier>();
            foreach (string name in args.Skip(1))
            {
                if (Enum.IsDefined(typeof(EnemyType), name))
                    enemies.Add(Spawn((EnemyType)Enum.Parse(typeof(EnemyType), name), new Vector3(0f, 0f, 30f)));
                else
                    Console.WriteLine($"'{name}' is not an enemy type; skipped");
            }
            Engine.Run(15f);
            foreach (EnemyIdentifier enemy in enemies)
                enemy.Death(false);
            Engine.Run(3f);
            return 0;
        }

        // The loader's part: a manager object kept across scenes carries the plug-in.
        public static Plugin LoadPlugin()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<Plugin>();
        }

        // The game's part: the scene and the singletons every level has, the player at the origin.
        public static void LoadLevel(string scene)
        {
            SceneManager.LoadScene(scene);
            new GameObject("SubtitleController").AddComponent<SubtitleController>();
            new GameObject("AudioMixerController").AddComponent<AudioMixerController>();
            new GameObject("StatsManager").AddComponent<StatsManager>();
            new GameObject("Player") { tag = "Player" }.AddComponent<NewMovement>();
        }

        public static EnemyIdentifier Spawn(EnemyType type, Vector3 at)
        {
            var body = new GameObject(type.ToString());
            body.transform.position = at;
            body.AddComponent<Enemy>();
            var enemy = body.AddComponent<EnemyIdentifier>();
            enemy.enemyType = type;
            return enemy;
        }
    }
}
