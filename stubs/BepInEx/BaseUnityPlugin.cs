// Stand-in for the BepInEx loader: plug-in attribute, plug-in base class and paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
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
            if (metadata == null)
                throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Location = GetType().Assembly.Location, Metadata = metadata };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        protected PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public static class Paths
    {
        static string root;

        /// <summary>Set by the host; defaults to ./BepInEx under the current directory.</summary>
        public static string BepInExRootPath
        {
            get { return root ?? Path.GetFullPath("BepInEx"); }
            set { root = value == null ? null : Path.GetFullPath(value); }
        }

        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
        public static string CachePath { get { return Path.Combine(BepInExRootPath, "cache"); } }
    }
}
