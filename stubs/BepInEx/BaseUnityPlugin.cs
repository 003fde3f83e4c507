// Stand-in for the BepInEx loader: plug-in attribute, plug-in base class and paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        /// <summary>Full path of the plug-in's assembly file.</summary>
        public string Location { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location, Metadata = metadata };
            // A plug-in class without the attribute fails here with a NullReferenceException,
            // where BepInEx throws an error naming the missing attribute.
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host; defaults to ./BepInEx under the current directory.</summary>
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");

        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
        public static string CachePath { get { return Path.Combine(BepInExRootPath, "cache"); } }
    }
}
