// A plain stand-in for Unity's immediate-mode GUI (GUI, Event, EventType, KeyCode), written from
// the plug-in's callers. Nothing is drawn: labels are kept as text for the host to read.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType
    {
        KeyDown,
        Repaint,
        Used
    }

    public enum KeyCode
    {
        G,
        F8
    }

    /// <summary>The GUI event OnGUI is handling.</summary>
    public sealed class Event
    {
        public static Event current { get; private set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        /// <summary>Marks the event handled, so later handlers see it as used.</summary>
        public void Use() { type = EventType.Used; }

        /// <summary>
        /// One OnGUI pass per key pressed this frame (a KeyDown event), then a Repaint pass in
        /// which GUI.Label records its text.
        /// </summary>
        internal static void RunPasses(List<MonoBehaviour> behaviours)
        {
            GUI.Labels.Clear();
            var events = new List<Event>();
            foreach (KeyControl key in Keyboard.current.Keys)
            {
                if (key.wasPressedThisFrame) { events.Add(new Event { type = EventType.KeyDown, keyCode = key.keyCode }); }
            }
            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                foreach (MonoBehaviour b in behaviours)
                {
                    if (!b.started || !b.isActiveAndEnabled) { continue; }
                    current = e;
                    b.SendMessage("OnGUI");
                }
            }
            current = null;
        }
    }

    public static class GUI
    {
        /// <summary>The texts passed to Label in this frame's OnGUI pass.</summary>
        public static readonly List<string> Labels = new List<string>();

        public static void Label(Rect position, string text)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) { Labels.Add(text); }
        }
    }
}
