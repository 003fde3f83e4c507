using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UltraVox.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltraVox.Tests
{
    // The plug-in loads once per process, as the loader loads it; every test shares it.
    public sealed class PluginFixture : ILogListener
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "UltraVox.Tests", Guid.NewGuid().ToString("N"));
        public readonly List<string> Lines = new List<string>();
        public readonly string OldCache;

        public PluginFixture()
        {
            Paths.BepInExRootPath = Root;
            // Set in the file before loading, so every test reads the voice events.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, "[Testing]\nLogVoiceEvents = true\n");
            OldCache = Path.Combine(Paths.CachePath, "UltraVox", "another build");
            Directory.CreateDirectory(OldCache);
            BepInEx.Logging.Logger.Listeners.Add(this);
            Application.logMessageReceived += (message, stack, type) => Add(type + ": " + message);
            Program.LoadPlugin();
        }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

        // The plug-in's own copy of its log, next to its DLL.
        public static string LogFile => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "UltraVox.log");

        // The plug-in's settings, as its base class holds them.
        public static ConfigFile Config => Traverse.Create(Plugin.Instance).Property<ConfigFile>("Config").Value;

        public void LogEvent(object sender, LogEventArgs e)
        {
            if (e.Source == Plugin.Log)
                Add(e.Level + ": " + e.Data);
        }

        void Add(string line)
        {
            lock (Lines)
                Lines.Add(line);
        }
    }

    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    // Each test loads a level, builds what it needs and reads the log as a bug report would.
    [Collection("Plugin")]
    public abstract class PluginTest
    {
        protected readonly PluginFixture Fixture;

        protected PluginTest(PluginFixture fixture)
        {
            Fixture = fixture;
            Plugin.LogVoiceEvents.Value = true;
        }

        // The last test's level goes first, and its lines and their quiet gaps run out.
        protected void Level(string scene)
        {
            SceneManager.LoadScene("Between tests");
            Engine.Run(5f);
            Program.LoadLevel(scene);
            lock (Fixture.Lines)
                Fixture.Lines.Clear();
        }

        protected List<string> Lines(string part)
        {
            lock (Fixture.Lines)
                return Fixture.Lines.Where(l => l.Contains(part)).ToList();
        }

        protected static EnemyIdentifier Spawn(EnemyType type, float distance = 30f)
        {
            return Program.Spawn(type, new Vector3(0f, 0f, distance));
        }

        protected static T Make<T>(string name = "x", float z = 0f, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(0f, 0f, z);
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        // The names of the lines a voice played, in order.
        protected string Played(string voice)
        {
            return string.Join(" ", Lines(": played " + voice + "/").Select(l => l.Substring(l.LastIndexOf('/') + 1).Split('_')[0]));
        }
    }
}
