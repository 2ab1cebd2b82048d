/*
 * Serves as the plugin entry point. Awake publishes a static instance and logger that every
 * Harmony patch reads, applies all the patches, and creates a persistent host object carrying the
 * controller. The camera patch reaches the controller through OnCameraUpdate, and OnDestroy tears
 * down the controller, audio and patches.
 */
using System.IO;
using BepInEx;
using BepInEx.Unity.Mono;
using HarmonyLib;
using UnityEngine;
namespace BeltaLin
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class FisterPlugin : BaseUnityPlugin
    {
        public const string Guid = "zalrenix.beltalin.howtofish";
        public const string Name = "BeltaLin";
        public const string Version = "0.3.3-combat-damage";

        internal static FisterPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static string PluginDir;

        private Harmony _harmony;
        private FisterController _controller;
        internal FisterController Controller { get { return _controller; } }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            _harmony = new Harmony(Guid);
            // Patches go live before the controller exists, so each patch checks Instance and
            // Controller for null and falls back to vanilla behaviour until both are set.
            _harmony.PatchAll(typeof(FisterPlugin).Assembly);
            var host = new GameObject("BeltaLinHost");
            // DontDestroyOnLoad keeps the host, and so the controller, alive across scene loads.
            Object.DontDestroyOnLoad(host);
            _controller = host.AddComponent<FisterController>();
            Log.LogInfo(Name + " " + Version + " loaded. F8 toggles Fister mode; LMB punch, RMB parry, G grab.");
        }

        internal void OnCameraUpdate(PlayerCamera camera)
        {
            if (_controller != null) _controller.OnCameraLateUpdate(camera);
        }

        private void OnDestroy()
        {
            if (_controller != null) _controller.Shutdown();
            FisterAudio.Shutdown();
            if (_harmony != null) _harmony.UnpatchSelf();
            Instance = null;
        }
    }
}
