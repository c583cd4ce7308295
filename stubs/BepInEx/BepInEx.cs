// Stand-in for the BepInEx mod loader: the plugin attribute and base class, the paths it hands
// plugins, the main-thread dispatcher and UnityInput. The loader itself is the start's job.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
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

    public static class Paths
    {
        /// <summary>The folder of plugin config files; the loader (or the start) sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public ConfigFile Config { get; }
    }

    /// <summary>
    /// Hands work from other threads to the main thread: queued calls run in the next frame's Update.
    /// </summary>
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();
        private static Dispatcher _dispatcher;

        public static ISynchronizeInvoke SynchronizingObject
        {
            get
            {
                if (_dispatcher == null)
                {
                    new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();
                    _dispatcher = new Dispatcher();
                }
                return _dispatcher;
            }
        }

        /// <summary>Runs what was queued before this frame; what those calls queue waits for the next.</summary>
        private void Update()
        {
            for (int count = Queue.Count; count > 0 && Queue.TryDequeue(out Action action); count--) action();
        }

        private sealed class Dispatcher : ISynchronizeInvoke
        {
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Queue.Enqueue(() => method.DynamicInvoke(args));
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;

            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }

    public class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();

        public IEnumerable<KeyCode> SupportedKeyCodes => (KeyCode[])Enum.GetValues(typeof(KeyCode));
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    public static class Logger
    {
        /// <summary>Every line logged, as "[Level: Source] text", for the host to print or keep.</summary>
        public static event Action<LogLevel, string> Logged;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Log(LogLevel level, string source, object data) =>
            Logged?.Invoke(level, $"[{level,-7}:{source,10}] {data}");
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Logger.Log(LogLevel.Info, SourceName, data);
        public void LogWarning(object data) => Logger.Log(LogLevel.Warning, SourceName, data);
        public void LogError(object data) => Logger.Log(LogLevel.Error, SourceName, data);
        public void LogDebug(object data) => Logger.Log(LogLevel.Debug, SourceName, data);
    }
}
