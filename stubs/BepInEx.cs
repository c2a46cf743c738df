// Stand-in for the BepInEx mod loader: the plugin base class with its log, which prints each
// level's lines to the console, and the plugin attributes.
using System;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // The log source is named after the class here; BepInEx names it after the Name given
            // in the plugin's BepInPlugin attribute.
            Logger = new ManualLogSource(GetType().Name);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }
}
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");

        public void LogDebug(object data) => Log("Debug", data);

        public void LogError(object data) => Log("Error", data);

        public void LogFatal(object data) => Log("Fatal", data);

        public void LogInfo(object data) => Log("Info", data);

        public void LogMessage(object data) => Log("Message", data);

        public void LogWarning(object data) => Log("Warning", data);
    }
}
