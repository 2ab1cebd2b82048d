using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeltaLin.Example
{
    /// <summary>
    /// The host's part: the game's scene built from the stand-ins, and the plug-in loaded into it as
    /// the loader does. Tests build the same scene.
    /// </summary>
    public sealed class ExampleScene
    {
        public Player Player;
        public PlayerMovement Movement;
        public CapsuleCollider Capsule;
        public PlayerCamera PlayerCamera;
        public Renderer Model;
        public Rigidbody Crate;
        public Creature Fish;
        public GameObject Wall;
        public FisterPlugin Plugin;

        public static ExampleScene Build()
        {
            // Static state is cleared first because tests build this scene again in one process.
            Engine.Reset();
            GameInputTrace.Calls.Clear();
            var scene = new ExampleScene();
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            // A 1-high box centred at y -0.5, so the ground's top face is at y 0.
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

            var root = new GameObject("Player");
            scene.Capsule = root.AddComponent<CapsuleCollider>();
            scene.Capsule.height = 2f;
            scene.Capsule.radius = 0.4f;
            // Height 2 centred at y 1 spans y 0 to 2, so the feet start on the ground's top face.
            scene.Capsule.center = new Vector3(0f, 1f, 0f);
            var body = root.AddComponent<Rigidbody>();
            scene.Movement = root.AddComponent<PlayerMovement>();
            var vitals = root.AddComponent<PlayerVitals>();
            root.AddComponent<PlayerPunching>();
            root.AddComponent<PlayerHolding>();
            var head = new GameObject("Head");
            head.transform.SetParent(root.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            scene.PlayerCamera = head.AddComponent<PlayerCamera>();
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.SetParent(head.transform, false);
            scene.PlayerCamera.Cam = cameraObject.AddComponent<Camera>();
            scene.PlayerCamera.CamTransform = cameraObject.transform;
            var model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            scene.Model = model.AddComponent<MeshRenderer>();
            scene.Player = root.AddComponent<Player>();
            scene.Player.Movement = scene.Movement;
            scene.Player.Rigidbody = body;
            scene.Player.Camera = scene.PlayerCamera;
            scene.Player.Vitals = vitals;
            scene.Player.Transform = root.transform;
            scene.Player.CamObject = head.transform;
            scene.Player.CurPlayerRot = Quaternion.identity;
            // Static fields, so they point at this scene's player until the next Build.
            Player.LocalPlayer = scene.Player;
            Player.LocalPlayerEnabled = true;
            // No water until a step sets water=Y; negative infinity keeps every height above it.
            PlayerMovement.WaterHeight = float.NegativeInfinity;

            // A crate straight ahead within punch range, a fish to the right, a wall further ahead.
            var crate = new GameObject("Crate");
            // A 0.4 box centred at y 0.2 rests on the ground at z 2.2, just ahead of the player.
            crate.transform.position = new Vector3(0f, 0.2f, 2.2f);
            crate.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            scene.Crate = crate.AddComponent<Rigidbody>();
            var fish = new GameObject("Fish");
            // Radius 0.4 at y 1.2: the fish's sphere spans y 0.8 to 1.6, 2.4 to the right.
            fish.transform.position = new Vector3(2.4f, 1.2f, 0f);
            fish.AddComponent<SphereCollider>().radius = 0.4f;
            scene.Fish = fish.AddComponent<Creature>();
            scene.Fish.Owner = new NetworkOwner { IsLocalClient = true };
            scene.Wall = new GameObject("Wall");
            // One deep, it spans z 8.5 to 9.5 and y 0 to 4.
            scene.Wall.transform.position = new Vector3(0f, 2f, 9f);
            scene.Wall.AddComponent<BoxCollider>().size = new Vector3(20f, 4f, 1f);
            new GameObject("AudioManager").AddComponent<AudioManager>();
            new GameObject("Server").AddComponent<Server>();

            // The loader: one GameObject holding the plug-in, whose Info.Location is the built DLL.
            scene.Plugin = new GameObject("BepInEx_Manager").AddComponent<FisterPlugin>();
            return scene;
        }

        /// <summary>Runs frames at 60 a second.</summary>
        public void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Engine.RunFrame(1f / 60f);
        }

        /// <summary>
        /// The capsule's bottom centre; with the height and centre above it starts at (0, 0, 0).
        /// </summary>
        public Vector3 Feet => new Vector3(Capsule.bounds.center.x, Capsule.bounds.min.y, Capsule.bounds.center.z);
        /// <summary>
        /// Mode on is read from the game's model being hidden.
        /// </summary>
        public bool ModeOn => !Model.enabled;
        public GameObject Body => GameObject.Find("BeltaLinBody");

        private bool crouching;

        /// <summary>Applies one typed step (see Program's usage) and runs its frames.</summary>
        public void Play(string text)
        {
            if (!Step.TryParse(text, out Step step)) throw new System.ArgumentException("bad step: " + text);
            // Every control is set each step, so anything not named in the step is released.
            Keyboard.current.f8Key.SetHeld(step.Keys.Contains("f8"));
            Keyboard.current.gKey.SetHeld(step.Keys.Contains("g"));
            Mouse.current.leftButton.SetHeld(step.Keys.Contains("lmb"));
            Mouse.current.rightButton.SetHeld(step.Keys.Contains("rmb"));
            // Opposite keys cancel: w+s gives 0 forward.
            Movement.Input = new Vector2(Axis(step, "d", "a"), Axis(step, "w", "s"));
            if (step.Values.ContainsKey("pitch")) PlayerCamera.Pitch = step.Number("pitch");
            if (step.Values.ContainsKey("yaw")) PlayerCamera.Yaw = step.Number("yaw");
            if (step.Values.ContainsKey("water")) PlayerMovement.WaterHeight = step.Number("water");
            if (step.Values.ContainsKey("boat")) Movement.OnBoat = step.Values["boat"] == "1";
            // Crouch calls go only on a change between steps, so holding it over several steps
            // presses once.
            bool crouch = step.Keys.Contains("crouch");
            if (crouch && !crouching) Movement.CrouchInput();
            if (!crouch && crouching) Movement.CrouchInputCanceled();
            crouching = crouch;
            // hurt and knock apply once, before the step's frames run.
            if (step.Values.ContainsKey("hurt"))
                Player.Vitals.TakeDamage((int)step.Number("hurt"), Feet, Vector3.zero, false);
            if (step.Values.ContainsKey("knock") && TryVector(step.Values["knock"], out Vector3 force))
                Movement.Knockback(force);
            Run(step.Frames);
        }

        private static float Axis(Step step, string plus, string minus)
        {
            return (step.Keys.Contains(plus) ? 1f : 0f) - (step.Keys.Contains(minus) ? 1f : 0f);
        }

        /// <summary>
        /// Exactly three comma-separated invariant-culture numbers, as "0,5,-2"; anything else
        /// gives false and a zero vector.
        /// </summary>
        public static bool TryVector(string text, out Vector3 vector)
        {
            vector = Vector3.zero;
            string[] parts = text.Split(',');
            var values = new float[3];
            if (parts.Length != 3) return false;
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            vector = new Vector3(values[0], values[1], values[2]);
            return true;
        }

        /// <summary>One line of what the host sees after a step.</summary>
        public string Describe(string step)
        {
            GameObject drawn = Body;
            // true also searches inactive children.
            Renderer drawnPart = drawn != null ? drawn.GetComponentInChildren<Renderer>(true) : null;
            // Only sounds started since Program cleared the list before this step.
            string sounds = string.Join(" ", AudioSource.Started.Select(s => s.ToString()));
            string inputs = string.Join(" ", GameInputTrace.Calls.Select(c => c.Key + "=" + c.Value));
            return string.Format(CultureInfo.InvariantCulture,
                "[{0}] frame={1} mode={2} feet={3} vel={4} grounded={5} health={6} crate={7} crateVel={8} fish={9} " +
                "sounds=[{10}] hud=\"{11}\" underwater={12} scan={13} capsule={14:0.00} inputs=[{15}] body={16} {17}",
                step, Time.frameCount, ModeOn ? "on" : "off", V(Feet), V(Player.Rigidbody.linearVelocity),
                Movement.Grounded, Player.Vitals.Health, V(Crate.position), V(Crate.linearVelocity), Fish.Health,
                sounds, string.Join(" | ", GUI.Labels), Movement.UnderWater, V(Player.GetComponent<PlayerHolding>().LastScanOrigin),
                Capsule.height, inputs, drawn != null ? V(drawn.transform.position) : "none",
                drawnPart != null && drawnPart.enabled ? "shown" : "hidden");
        }

        private static string V(Vector3 v)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00},{1:0.00},{2:0.00})", v.x, v.y, v.z);
        }
    }
}
