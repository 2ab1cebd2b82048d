// A plain stand-in for Unity's engine player loop and clock (Engine, Time), written from the
// plug-in's callers. The host runs each frame with Engine.RunFrame.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>The frame's length; inside FixedUpdate and physics, the fixed step's.</summary>
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static double timeAsDouble { get; internal set; }
        public static float unscaledTime => (float)timeAsDouble;
        internal static double fixedTimeAsDouble { get; set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The player loop: the host calls RunFrame once a frame, and Reset between scenes.</summary>
    public static class Engine
    {
        /// <summary>
        /// Runs one frame: advances the clock, latches the input controls, completes the web
        /// requests sent before this frame, starts behaviours not yet started, runs the fixed
        /// steps that are due (FixedUpdate on every active and enabled behaviour, then the physics
        /// step), then Update, the coroutines, LateUpdate and the OnGUI passes. A behaviour added
        /// during the frame joins on the next.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.timeAsDouble += deltaTime;
            Time.deltaTime = deltaTime;
            ButtonControl.LatchAll();
            UnityWebRequest.CompletePending();
            var behaviours = new List<MonoBehaviour>(MonoBehaviour.All);

            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.started && b.awoken && b.isActiveAndEnabled)
                {
                    b.started = true;
                    b.SendMessage("Start");
                }
            }

            double fixedStep = Time.fixedDeltaTime;
            while (Time.fixedTimeAsDouble + fixedStep <= Time.timeAsDouble + 1e-9)
            {
                Time.fixedTimeAsDouble += fixedStep;
                Time.deltaTime = (float)fixedStep;
                Each(behaviours, "FixedUpdate");
                Physics.Simulate((float)fixedStep);
            }
            Time.deltaTime = deltaTime;

            Each(behaviours, "Update");
            foreach (MonoBehaviour b in behaviours)
            {
                // Coroutines run while the GameObject is active, even with the behaviour disabled.
                foreach (Coroutine c in b.coroutines.ToArray())
                {
                    if (Object.IsNull(b) || !b.gameObject.activeInHierarchy) { break; }
                    c.Step();
                    if (c.finished) { b.coroutines.Remove(c); }
                }
            }
            Each(behaviours, "LateUpdate");
            Event.RunPasses(behaviours);
        }

        // Calls the named message on each behaviour that is started, active and enabled.
        private static void Each(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled) { b.SendMessage(message); }
            }
        }

        /// <summary>
        /// Destroys every live object (DontDestroyOnLoad ones too) and clears the clock, input,
        /// GUI labels, sound record and pending web requests, for a fresh scene in the same process.
        /// </summary>
        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray())
            {
                if (o is GameObject go && go.transform.parent == null) { Object.Destroy(go); }
            }
            foreach (Object o in Object.Live.ToArray()) { o.DestroyNow(); }
            MonoBehaviour.All.Clear();
            Time.frameCount = 0;
            Time.timeAsDouble = 0;
            Time.fixedTimeAsDouble = 0;
            Time.deltaTime = 0f;
            Time.fixedDeltaTime = 0.02f;
            ButtonControl.ResetAll();
            GUI.Labels.Clear();
            AudioSource.Started.Clear();
            UnityWebRequest.Pending.Clear();
            Shader.Loaded.Clear();
        }
    }
}
