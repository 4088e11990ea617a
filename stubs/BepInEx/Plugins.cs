// Stand-in for BepInEx plugins (BepInEx mod loader): BaseUnityPlugin, the BepInPlugin/BepInDependency/BepInProcess attributes, PluginInfo, Paths and the Chainloader that loads a plugin onto a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = TryParseLongVersion(Version);
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public System.Version Version { get; protected set; }

        static System.Version TryParseLongVersion(string version)
        {
            if (System.Version.TryParse(version, out System.Version v))
                return v;
            // "1.2.3.4.5" and the like keep their first four parts.
            string[] parts = (version ?? "").Split('.');
            if (parts.Length > 4 && System.Version.TryParse(string.Join(".", parts.Take(4)), out v))
                return v;
            return null;
        }

        internal static BepInPlugin FromType(Type type)
            => (BepInPlugin)GetCustomAttribute(type, typeof(BepInPlugin), false);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new System.Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; protected set; }

        public DependencyFlags Flags { get; protected set; }

        public System.Version MinimumVersion { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID)
        {
            this.IncompatibilityGUID = IncompatibilityGUID;
        }

        public string IncompatibilityGUID { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; protected set; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInProcess> Processes { get; internal set; } = Array.Empty<BepInProcess>();

        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();

        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = Array.Empty<BepInIncompatibility>();

        public string Location { get; internal set; }

        /// <summary>The loaded plugin component (null until the loader has created it).</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public string TypeName { get; internal set; }

        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;

        internal static PluginInfo For(Type type, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata,
            Processes = type.GetCustomAttributes(typeof(BepInProcess), true).Cast<BepInProcess>().ToArray(),
            Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            Incompatibilities = type.GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>().ToArray(),
            Location = type.Assembly.Location,
            TypeName = type.FullName,
        };
    }

    /// <summary>
    /// A plugin: a MonoBehaviour whose constructor (run by AddComponent, before Awake) finds its metadata, creates its
    /// log source (named after the plugin) and its config file (Paths.ConfigPath/GUID.cfg).
    /// </summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.FromType(GetType());
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                    " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");

            if (Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) &&
                !info.Instance && info.TypeName == GetType().FullName)
                Info = info;
            else
                Info = PluginInfo.For(GetType(), metadata);
            Info.Instance = this;

            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    /// <summary>
    /// The loader's folders. The root is the working folder's "BepInEx" unless set; ConfigPath is root/config unless set.
    /// </summary>
    public static partial class Paths
    {
        static string bepInExRootPath;
        static string configPath;

        public static string BepInExRootPath
        {
            get => bepInExRootPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => bepInExRootPath = value;
        }

        /// <summary>Where plugin config files go: the working folder's BepInEx/config unless set.</summary>
        public static string ConfigPath
        {
            get => configPath ?? Path.Combine(BepInExRootPath, "config");
            set => configPath = value;
        }

        /// <summary>The folder of the game's managed assemblies (here: where the engine stand-in assembly is).</summary>
        public static string ManagedPath => Path.GetDirectoryName(typeof(UnityEngine.Object).Assembly.Location);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads plugins as the mod loader does: the plugin's PluginInfo is registered (by GUID) from its BepInPlugin
    /// attribute, hard dependencies must already be loaded at their minimum version, and the plugin is added as a
    /// component to the manager GameObject (constructor, then Awake). Destroying the manager object runs OnDestroy.
    /// </summary>
    public static partial class Chainloader
    {
        static readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
        static ManualLogSource log;

        /// <summary>The loaded plugins, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static List<BaseUnityPlugin> Plugins
        {
            get
            {
                plugins.RemoveAll(p => !p);
                return plugins;
            }
        }

        public static List<string> DependencyErrors { get; } = new List<string>();

        /// <summary>The GameObject the plugins live on (created on first load, kept across scene loads).</summary>
        public static GameObject ManagerObject { get; private set; }

        static ManualLogSource Log => log ??= Logging.Logger.CreateLogSource("BepInEx");

        public static T LoadPlugin<T>() where T : BaseUnityPlugin => (T)LoadPlugin(typeof(T));

        /// <summary>
        /// Loads one plugin type: registers its PluginInfo, adds it to the manager object (so its constructor and Awake
        /// run) and returns it; returns null (and logs why) when the type is no plugin, its GUID is already loaded, or
        /// a hard dependency is missing or too old.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null)
                throw new ArgumentNullException(nameof(pluginType));
            BepInPlugin metadata = BepInPlugin.FromType(pluginType);
            if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
            {
                Log.LogWarning("Skipping type [" + pluginType.FullName + "]: it is not a BepInEx plugin.");
                return null;
            }
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo existing) && existing.Instance)
            {
                Log.LogWarning("Skipping [" + metadata.Name + "] because a plugin with GUID " + metadata.GUID + " is already loaded.");
                return null;
            }

            PluginInfo info = PluginInfo.For(pluginType, metadata);
            foreach (BepInDependency dependency in info.Dependencies)
            {
                bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                if (!PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo found) || !found.Instance)
                {
                    if (!hard)
                        continue;
                    string error = "Could not load [" + info + "] because it has missing dependencies: " + dependency.DependencyGUID;
                    DependencyErrors.Add(error);
                    Log.LogError(error);
                    return null;
                }
                if (found.Metadata.Version != null && dependency.MinimumVersion != null && found.Metadata.Version < dependency.MinimumVersion)
                {
                    string error = "Could not load [" + info + "] because it requires " + dependency.DependencyGUID + " v" +
                                   dependency.MinimumVersion + " or newer (loaded: v" + found.Metadata.Version + ").";
                    DependencyErrors.Add(error);
                    Log.LogError(error);
                    return null;
                }
            }
            foreach (BepInIncompatibility incompatibility in info.Incompatibilities)
            {
                if (PluginInfos.TryGetValue(incompatibility.IncompatibilityGUID, out PluginInfo clash) && clash.Instance)
                {
                    string error = "Could not load [" + info + "] because it is incompatible with " + incompatibility.IncompatibilityGUID;
                    DependencyErrors.Add(error);
                    Log.LogError(error);
                    return null;
                }
            }

            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            Log.LogInfo("Loading [" + info + "]");
            PluginInfos[metadata.GUID] = info;
            try
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
                info.Instance = plugin;
                plugins.Add(plugin);
                return plugin;
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                Log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                return null;
            }
        }

        /// <summary>Destroys the plugins (OnDisable, OnDestroy, last loaded first) and forgets them.</summary>
        public static void UnloadAll()
        {
            for (int i = plugins.Count - 1; i >= 0; i--)
                if (plugins[i])
                    UnityEngine.Object.DestroyImmediate(plugins[i]);
            plugins.Clear();
            PluginInfos.Clear();
            if (ManagerObject)
                UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
        }
    }
}
