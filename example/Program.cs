using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeltaLin.Example
{
    /// <summary>
    /// The start: builds the game's scene, loads the plug-in as the loader does and runs frames from
    /// typed steps, printing one line after each.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "usage: Example STEP [STEP ...]   STEP = KEYS:FRAMES, KEYS joined by '+'\n" +
            "  w a s d            the game's move input (forward, left, back, right)\n" +
            "  lmb rmb g f8       held for the step; a press is its first frame\n" +
            "  pitch=DEG yaw=DEG  the look (positive pitch looks up)\n" +
            "  hurt=N             the game's TakeDamage(N) on the player, once\n" +
            "  knock=X,Y,Z        the game's Knockback(force), once\n" +
            "  water=Y            the game's water height\n" +
            "  crouch             held: the game's CrouchInput on the press, CrouchInputCanceled on the release\n" +
            "  boat=1 boat=0      the game puts the player on or off a boat\n" +
            "  idle               nothing held\n" +
            "example: Example w:60 lmb:3 idle:10";

        public static int Main(string[] args)
        {
            // Every step is checked before the scene is built, so one bad step prints the usage
            // and runs nothing; exit code 2.
            if (args.Length == 0 || args.Any(a => !Step.TryParse(a, out _)))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            ExampleScene scene = ExampleScene.Build();
            foreach (string arg in args)
            {
                // Cleared per step so each printed line lists only that step's sounds.
                AudioSource.Started.Clear();
                scene.Play(arg);
                Console.WriteLine(scene.Describe(arg));
            }

            UnityEngine.Object.Destroy(scene.Plugin.gameObject);
            return 0;
        }
    }

    /// <summary>One typed step: what is held, what happens once, for how many frames.</summary>
    public sealed class Step
    {
        private static readonly string[] Held = { "w", "a", "s", "d", "lmb", "rmb", "g", "f8", "crouch", "idle" };
        public readonly HashSet<string> Keys = new HashSet<string>();
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public int Frames;

        public static bool TryParse(string text, out Step step)
        {
            step = new Step();
            // The last colon splits keys from frames: "pitch=-10+w:30" gives keys w, pitch -10, 30
            // frames.
            int colon = text.LastIndexOf(':');
            // An empty key part (colon at 0) or fewer than one frame is rejected.
            if (colon <= 0 || !int.TryParse(text.Substring(colon + 1), out step.Frames) || step.Frames < 1) return false;
            foreach (string key in text.Substring(0, colon).Split('+'))
            {
                int eq = key.IndexOf('=');
                if (eq < 0)
                {
                    // Unknown names and empty parts, as from "w++a", fail; idle is accepted but
                    // holds nothing.
                    if (!Held.Contains(key)) return false;
                    step.Keys.Add(key);
                    continue;
                }
                string name = key.Substring(0, eq), value = key.Substring(eq + 1);
                bool ok = name switch
                {
                    "pitch" or "yaw" or "hurt" or "water" => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _),
                    "knock" => ExampleScene.TryVector(value, out _),
                    "boat" => value == "0" || value == "1",
                    _ => false
                };
                if (!ok) return false;
                // A value named twice keeps the last.
                step.Values[name] = value;
            }
            return true;
        }

        /// <summary>
        /// Only for names TryParse already checked; a name not present throws.
        /// </summary>
        public float Number(string name) => float.Parse(Values[name], CultureInfo.InvariantCulture);
    }
}
