// A plain stand-in for the BepInEx loader's Unity (Mono) plug-in base class, written from the plug-in's callers.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.Mono
{
    /// <summary>
    /// The base of a plug-in behaviour. The loader reads the [BepInPlugin] attribute of the concrete
    /// class: the log source is named after it, and Info.Location is the file of the plug-in's
    /// assembly (the folder beside it holds the plug-in's assets).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Info = new PluginInfo(GetType().Assembly.Location);
        }
    }
}
