using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace UltraVox
{
    /// <summary>
    /// Mirrors everything Ultra Vox writes to the BepInEx console into UltraVox.log in the plugin folder,
    /// so it can be attached to bug reports, together with Unity errors and exceptions from this mod.
    ///
    /// Also Guard(): every hook body is wrapped in it, so an exception never escapes a Prefix or
    /// Postfix into the game's code; failures are logged once each.
    /// </summary>
    class ModLog : ILogListener, IDisposable
    {
        static ModLog instance;
        readonly ManualLogSource source;
        readonly StreamWriter writer;
        /// <summary>
        /// Never cleared, so each distinct error is logged once per game session.
        /// </summary>
        static readonly HashSet<string> reported = new HashSet<string>();

        ModLog(ManualLogSource source, string path)
        {
            this.source = source;
            // Overwrites the previous run's file. AutoFlush keeps the file complete if the game
            // crashes.
            writer = new StreamWriter(path, false) { AutoFlush = true };
        }

        public static void Start(ManualLogSource source, string folder)
        {
            // If the file can't be created, console logging and Guard still work. Only the file
            // copy is lost.
            try
            {
                instance = new ModLog(source, Path.Combine(folder, "UltraVox.log"));
                Logger.Listeners.Add(instance);
                Application.logMessageReceived += instance.OnUnityLog;
            }
            catch (Exception e)
            {
                source.LogWarning("Could not create UltraVox.log: " + e.Message);
            }
        }

        /// <summary>Run a hook body; log (once per distinct error) if it throws. Never lets the exception escape.</summary>
        public static void Guard(string where, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                // The message is part of the key, so the same exception type with a different
                // message is logged again.
                string key = where + ": " + e.GetType().Name + ": " + e.Message;
                if (reported.Add(key))
                    Plugin.Log.LogError($"{where} failed (further identical errors are not logged): {e}");
            }
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            // Messages from other plugins are left out.
            if (ReferenceEquals(e.Source, source))
                Write($"{e.Level}: {e.Data}");
        }

        void OnUnityLog(string message, string stackTrace, LogType type)
        {
            // errors and exceptions that pass through this mod's code
            if ((type == LogType.Exception || type == LogType.Error)
                && stackTrace != null && stackTrace.Contains("UltraVox."))
                Write($"Unity {type}: {message}\n{stackTrace}");
        }

        void Write(string text)
        {
            // The lock keeps lines from the BepInEx listener and the Unity callback from
            // interleaving.
            lock (writer)
                writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] {text}");
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
