/*
 * Replaces the local player's movement, camera and look with a separate fixed-step simulation
 * whenever the mode is switched on and the player is in a normal on-foot state. Update watches F8
 * and the local player, enters or leaves the mode, hides the native renderers and samples buttons
 * and look angles. FixedStepIfOwned takes the movement component being stepped, consumes recorded
 * contacts and runs up to four simulation ticks, each fed by ground and wall sweeps of the real
 * scene. It then writes the result to the rigidbody and copies state into the movement component's
 * private fields by reflection. OnCameraLateUpdate places a chase camera behind the feet and draws
 * the animated body. EnterMode saves gravity, capsule shape, view-bobbing and renderer states for
 * ExitMode to restore, and an exception in either step turns the mode off through the same path.
 */
using System.Collections.Generic;
using System.Reflection;
using BeltaLin.Body;
using BeltaLin.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeltaLin
{
    internal sealed class FisterController : MonoBehaviour
    {
        /// <summary>
        /// Camera offset behind its target, in body units multiplied by scale; at scale 1 the
        /// camera sits 6 units back along its own forward.
        /// </summary>
        private const float CameraDistance = 6f;
        /// <summary>
        /// Height of the camera's aim point above the feet, multiplied by scale in
        /// OnCameraLateUpdate.
        /// </summary>
        private const float CameraTargetHeight = 1.45f;
        /// <summary>
        /// Used by InteractionOrigin; at scale 2 interactions start 2.9 units above the feet.
        /// </summary>
        private const float InteractionHeadHeight = 1.45f;
        /// <summary>
        /// Highest ledge the step assist climbs, times scale. Both the raised-capsule test in
        /// BuildEnvironment and the lift limit in ApplyVelocity use it, so the two checks agree.
        /// </summary>
        private const float StepHeight = 1.1f;

        internal Sim Sim => sim;
        internal PoseAnimator Animator => animator;
        internal Player Player => player;
        internal Rigidbody Rigidbody => bodyRigidbody;
        internal float Scale => scale;
        internal float Pitch => pitch;
        internal Vector3 InteractionOrigin => Feet + Vector3.up * (InteractionHeadHeight * scale);

        /// <summary>
        /// Bottom-centre of the capsule's world bounds. For example, centre (1,2,3) with min.y 1
        /// gives (1,1,3). Without a capsule it falls back to the rigidbody position, then to the
        /// origin.
        /// </summary>
        internal Vector3 Feet
        {
            get
            {
                if (capsule != null)
                {
                    Bounds bounds = capsule.bounds;
                    return new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                }

                return bodyRigidbody != null ? bodyRigidbody.position : Vector3.zero;
            }
        }

        internal Vector3 BodyCentre => Feet + Vector3.up * (FisterUnits.BodyCentre * scale);

        /// <summary>
        /// Uses the camera's forward when it is non-degenerate, otherwise the player's rotation
        /// applied to +Z, otherwise world +Z, so callers always get a usable direction.
        /// </summary>
        internal Vector3 CameraForward
        {
            get
            {
                Transform cameraTransform = playerCamera != null ? playerCamera.CamTransform : null;
                if (cameraTransform != null && cameraTransform.forward.sqrMagnitude > 0.001f)
                {
                    return cameraTransform.forward.normalized;
                }

                return player != null ? player.CurPlayerRot * Vector3.forward : Vector3.forward;
            }
        }

        /// <summary>
        /// Looks up a private instance field of PlayerMovement; a missing field yields null, which
        /// SetBacking then ignores.
        /// </summary>
        private static FieldInfo MovementField(string name)
        {
            return typeof(PlayerMovement).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Original enabled flag of each renderer hidden while the mode runs. A flag is stored only
        /// the first time a renderer is seen, so hiding again every frame never overwrites it with
        /// false.
        /// </summary>
        private readonly Dictionary<Renderer, bool> rendererStates = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Filled from the ContactProbe at the start of each fixed step and read by
        /// UpdateBlockedContact.
        /// </summary>
        private readonly List<Vector3> contactNormals = new List<Vector3>(8);
        private readonly List<Vector3> contactPoints = new List<Vector3>(8);
        /// <summary>
        /// Preallocated buffers for the non-allocating sweeps and overlaps; hits beyond 48 are not
        /// reported by the physics query.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[48];
        private readonly RaycastHit[] travelHits = new RaycastHit[48];
        private readonly Collider[] liftedOverlaps = new Collider[48];
        private readonly Sim sim = new Sim();
        private readonly Buttons buttons = new Buttons();
        private readonly PoseAnimator animator = new PoseAnimator();
        private FisterCombat combat;
        /// <summary>
        /// Environment from the most recent tick, reused by ApplyVelocity for ground pinning and by
        /// the pose update for ground and wall hints.
        /// </summary>
        private SimEnvironment lastEnvironment = new SimEnvironment();
        private Player player;
        private PlayerMovement movement;
        private Rigidbody bodyRigidbody;
        private CapsuleCollider capsule;
        private PlayerCamera playerCamera;
        private ContactProbe contactProbe;
        private BodyRenderer bodyRenderer;
        private BeltaLin.Core.Pose pose;
        /// <summary>
        /// First mostly-horizontal contact normal that opposed travel during the last physics step;
        /// BuildEnvironment uses it as a fallback wall.
        /// </summary>
        private Vector3 blockedNormal;
        private bool hasBlockedNormal;
        /// <summary>
        /// Set by BuildEnvironment when a ledge can be climbed, and consumed and cleared by
        /// ApplyVelocity.
        /// </summary>
        private bool stepUp;
        /// <summary>
        /// User toggle flipped by F8 and forced off when a step throws, so a failure keeps the
        /// native movement until F8 is pressed again.
        /// </summary>
        private bool modeEnabled = true;
        /// <summary>
        /// True between a completed EnterMode and the next ExitMode; every ownership check depends
        /// on it.
        /// </summary>
        private bool active;
        private bool warnedMissingBody;
        /// <summary>
        /// The saved values here are written by EnterMode and written back by ExitMode; the capsule
        /// values are restored only when changedCapsuleShape is set.
        /// </summary>
        private bool savedUseGravity;
        private bool savedViewBob;
        private bool haveSavedViewBob;
        private float savedCapsuleHeight;
        private Vector3 savedCapsuleCenter;
        private bool changedCapsuleShape;
        /// <summary>
        /// Camera object position in the player's local space, captured when the player is bound,
        /// so a head point can be rebuilt even after the camera has moved.
        /// </summary>
        private Vector3 waterHeadLocalOffset;
        private bool hasWaterHeadOffset;
        /// <summary>
        /// World units per simulation unit, measured from the capsule on entry.
        /// </summary>
        private float scale = 1f;
        /// <summary>
        /// Physics time not yet consumed by simulation ticks, in seconds.
        /// </summary>
        private float accumulator;
        private float animationTime;
        /// <summary>
        /// Radians from Atan2(x, z), so 0 faces world +Z; pitch is Asin of the forward's y
        /// component.
        /// </summary>
        private float yaw;
        private float pitch;
        /// <summary>
        /// Frame of the last F8 toggle, allowing at most one toggle per frame.
        /// </summary>
        private int lastToggleFrame = -1;
        /// <summary>
        /// Simulation time, advanced by one K.SIMULATION_DT per tick and reset to the current time
        /// on entry.
        /// </summary>
        private double clock;
        /// <summary>
        /// Backing fields of the movement component's auto-properties, resolved once; any that are
        /// not found stay null and are skipped.
        /// </summary>
        private static readonly FieldInfo GroundedField = MovementField("<Grounded>k__BackingField");
        private static readonly FieldInfo SprintingField = MovementField("<Sprinting>k__BackingField");
        private static readonly FieldInfo VelocityField = MovementField("<Velocity>k__BackingField");
        private static readonly FieldInfo VelocityMagnitudeField = MovementField("<VelMagSqr>k__BackingField");
        private static readonly FieldInfo FeetField = MovementField("<CurFeetWorldPos>k__BackingField");
        private static readonly FieldInfo OriginalCapsuleHeightField = MovementField("_origColHeight");
        /// <summary>
        /// Read in ApplySelfDamage to convert damage amounts; when it is missing, a maximum of 100
        /// is assumed.
        /// </summary>
        private static readonly FieldInfo MaximumHealthField = typeof(PlayerVitals)
            .GetField("_maxHealth", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Invoked after each owned fixed step so the movement component's own underwater check
        /// still runs.
        /// </summary>
        private static readonly MethodInfo UnderwaterCheck = typeof(PlayerMovement)
            .GetMethod("UnderWaterCheck", BindingFlags.Instance | BindingFlags.NonPublic);

        private void Awake()
        {
            // Combat gets this controller so it can reach the sim, scale and damage helpers.
            combat = new FisterCombat(this);
        }

        private void Start()
        {
            FisterAudio.Initialize(this, FisterPlugin.PluginDir);
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.f8Key.wasPressedThisFrame)
            {
                // The frame guard ensures one press toggles the mode at most once.
                if (lastToggleFrame != Time.frameCount)
                {
                    lastToggleFrame = Time.frameCount;
                    modeEnabled = !modeEnabled;
                }
            }

            // A change of local player, including to null, first exits the mode for the old one
            // and then re-binds every cached component.
            Player current = Player.LocalPlayer;
            if (!ReferenceEquals(player, current))
            {
                ExitMode();
                player = current;
                BindPlayerParts();
            }

            // EnterMode runs once per activation; hiding, sampling and sound updates run every
            // frame afterwards.
            if (modeEnabled && IsReadyForFister())
            {
                if (!active)
                {
                    EnterMode();
                }

                // Repeated every frame so renderers that appear later are hidden and recorded too.
                HidePlayerRenderers();
                SampleInput();
                FisterSounds.Update(sim, this);
            }
            else
            {
                if (active)
                {
                    ExitMode();
                }

                // Keep edge-detection alive even while the native mode owns movement. Otherwise a
                // button pressed while OnBoat or disabled can appear held when control is restored.
                buttons.Update(false, false, false, Time.timeAsDouble);
                FisterSounds.Stop();
                if (bodyRenderer != null)
                {
                    bodyRenderer.Visible = false;
                }
            }
        }

        /// <summary>
        /// Uses Unity's object truthiness, so destroyed components become null. If the movement
        /// object has no capsule, an inactive child capsule is accepted.
        /// </summary>
        private void BindPlayerParts()
        {
            movement = player ? player.Movement : null;
            bodyRigidbody = player ? player.Rigidbody : null;
            playerCamera = player ? player.Camera : null;
            capsule = movement ? movement.GetComponent<CapsuleCollider>() : null;
            if (!capsule && player)
            {
                capsule = player.GetComponentInChildren<CapsuleCollider>(true);
            }

            // Measure the eye/water anchor from the player's camera object so swimming stays aligned.
            hasWaterHeadOffset =
                player != null && player.Transform != null && player.CamObject != null;
            if (hasWaterHeadOffset)
            {
                waterHeadLocalOffset =
                    player.Transform.InverseTransformPoint(player.CamObject.position);
            }
        }

        /// <summary>
        /// Requires every cached part, an active movement component, an enabled local player, and
        /// that the player is not on a boat.
        /// </summary>
        private bool IsReadyForFister()
        {
            if (player == null || movement == null || !movement.isActiveAndEnabled ||
                bodyRigidbody == null || capsule == null)
            {
                return false;
            }

            return Player.LocalPlayerEnabled && !movement.OnBoat;
        }

        /// <summary>
        /// The order matters: the capsule is restored to full height before scale is measured from
        /// it, and the sim, animator, combat and sounds are reset before any fixed step can run.
        /// </summary>
        private void EnterMode()
        {
            if (player == null || bodyRigidbody == null)
            {
                return;
            }

            active = true;
            savedUseGravity = bodyRigidbody.useGravity;
            bodyRigidbody.useGravity = false;
            savedCapsuleHeight = capsule.height;
            savedCapsuleCenter = capsule.center;
            changedCapsuleShape = false;
            // If the stored original height is taller than the current one, the capsule is
            // restored and its centre raised by half the difference, which keeps the bottom in
            // place. For example, saved height 1.0 and original 1.8 give height 1.8 and the centre
            // moves up 0.4.
            if (OriginalCapsuleHeightField != null)
            {
                float originalHeight = (float)OriginalCapsuleHeightField.GetValue(movement);
                if (originalHeight > capsule.height + 0.01f)
                {
                    capsule.height = originalHeight;
                    capsule.center += Vector3.up * ((originalHeight - savedCapsuleHeight) * 0.5f);
                    changedCapsuleShape = true;
                }
            }

            // Scale is read after any capsule change so all later unit conversions match the shape
            // in use.
            scale = FisterUnits.Scale(capsule);
            sim.Reset();
            animator.Reset();
            combat.Reset();
            FisterSounds.Reset();
            accumulator = animationTime = 0f;
            clock = Time.timeAsDouble;
            lastEnvironment = new SimEnvironment();
            blockedNormal = Vector3.zero;
            hasBlockedNormal = false;
            // Reuses the probe on the movement object or adds one so contacts are collected from
            // the first fixed step.
            contactProbe = movement.GetComponent<ContactProbe>() ??
                           movement.gameObject.AddComponent<ContactProbe>();
            if (playerCamera != null)
            {
                // The view-bob flag is saved only if the private field exists and is a bool;
                // otherwise bobbing is still turned off but nothing is restored later.
                FieldInfo viewBob = typeof(PlayerCamera).GetField(
                    "_viewBobbingEnabled", BindingFlags.Instance | BindingFlags.NonPublic);
                if (viewBob != null && viewBob.FieldType == typeof(bool))
                {
                    savedViewBob = (bool)viewBob.GetValue(playerCamera);
                    haveSavedViewBob = true;
                }

                PlayerCamera.SetViewBobbing(false);
            }

            HidePlayerRenderers();
            FisterPlugin.Log.LogInfo("BeltaLin mode enabled locally. LMB fist/charge, RMB parry, G grab; F8 restores How to Fish.");
        }

        /// <summary>
        /// When the mode is not active, this still restores any recorded renderer states and hides
        /// the body. That lets player changes and shutdown call it unconditionally.
        /// </summary>
        private void ExitMode()
        {
            if (!active)
            {
                RestorePlayerRenderers();
                if (bodyRenderer != null)
                {
                    bodyRenderer.Visible = false;
                }
                return;
            }

            active = false;
            FisterSounds.Stop();
            if (bodyRigidbody != null)
            {
                bodyRigidbody.useGravity = savedUseGravity;
            }
            // The capsule is put back only if EnterMode changed it, leaving shapes the native code
            // set itself untouched.
            if (capsule != null && changedCapsuleShape)
            {
                capsule.height = savedCapsuleHeight;
                capsule.center = savedCapsuleCenter;
            }

            changedCapsuleShape = false;
            if (playerCamera != null && haveSavedViewBob)
            {
                PlayerCamera.SetViewBobbing(savedViewBob);
            }

            // Clearing the flag keeps a later exit from reapplying an old view-bob value.
            haveSavedViewBob = false;
            RestorePlayerRenderers();
            if (bodyRenderer != null)
            {
                bodyRenderer.Visible = false;
            }

            FisterPlugin.Log.LogInfo("BeltaLin mode disabled; How to Fish movement and visuals restored.");
        }

        private void HidePlayerRenderers()
        {
            if (player == null)
            {
                return;
            }

            // Includes inactive children, so renderers that switch on later are already off and
            // recorded.
            Renderer[] renderers = player.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                if (!rendererStates.ContainsKey(renderer))
                {
                    rendererStates.Add(renderer, renderer.enabled);
                }

                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Writes back each recorded flag, skipping destroyed renderers, then clears the record so
        /// the next activation captures fresh states.
        /// </summary>
        private void RestorePlayerRenderers()
        {
            foreach (KeyValuePair<Renderer, bool> state in rendererStates)
            {
                if (state.Key != null)
                {
                    state.Key.enabled = state.Value;
                }
            }

            rendererStates.Clear();
        }

        /// <summary>
        /// Runs once per rendered frame; the fixed steps read the buttons and angles stored here.
        /// </summary>
        private void SampleInput()
        {
            // Use the game's own input block so we never read inputs when the player can't have them.
            bool inputsAllowed = player != null && !player.BlockInputs;

            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            bool left = inputsAllowed && mouse != null && mouse.leftButton.isPressed;
            bool right = inputsAllowed && mouse != null && mouse.rightButton.isPressed;
            bool grab = inputsAllowed && keyboard != null && keyboard.gKey.isPressed;
            buttons.Update(left, right, grab, Time.timeAsDouble);
            Vector3 forward = CameraForward;
            // A near-zero forward leaves yaw and pitch at their previous values. For example,
            // forward (1,0,0) gives yaw π/2 and pitch 0.
            if (forward.sqrMagnitude > 0.001f)
            {
                yaw = Mathf.Atan2(forward.x, forward.z);
                pitch = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f));
            }
        }

        /// <summary>
        /// Returns false when the target is not the owned movement or after a failure; returns true
        /// when this physics step was applied here.
        /// </summary>
        internal bool FixedStepIfOwned(PlayerMovement target)
        {
            if (!Owns(target))
            {
                return false;
            }

            try
            {
                // Make sure the body is awake so the assigned velocity is not lost on a sleeping body.
                bodyRigidbody.WakeUp();
                bodyRigidbody.useGravity = false;
                // The probe is fetched again each step so a removed component is replaced before
                // contacts are consumed.
                contactProbe = movement.GetComponent<ContactProbe>() ??
                               movement.gameObject.AddComponent<ContactProbe>();
                contactProbe.Consume(contactNormals, contactPoints);
                // Evaluated against the sim velocity left by the previous tick, before any new
                // tick runs.
                UpdateBlockedContact();

                // Each physics step adds at most 0.1 s. If K.SIMULATION_DT is half the fixed step,
                // two ticks run and the accumulator returns to about zero.
                accumulator += Mathf.Min(Time.fixedDeltaTime, 0.1f);
                int steps = 0;

                // The small epsilon lets float drift still trigger a tick; at most four ticks run
                // per physics step.
                while (accumulator >= K.SIMULATION_DT - 0.000001f && steps < 4)
                {
                    SimTick();
                    accumulator -= K.SIMULATION_DT;
                    steps++;
                }

                // Hitting the cap discards the remaining backlog instead of carrying it into later
                // steps.
                if (steps >= 4)
                {
                    accumulator = 0f;
                }

                // The velocity is written once after all ticks, followed by the native underwater
                // check when that method was found.
                ApplyVelocity();
                UnderwaterCheck?.Invoke(movement, null);
                return true;
            }
            catch (System.Exception ex)
            {
                FisterPlugin.Log.LogError("Fister movement update failed; handing control back to How to Fish: " + ex);
                modeEnabled = false;
                ExitMode();
                return false;
            }
        }

        /// <summary>
        /// Requires the exact movement component bound to the current player, that the player still
        /// uses it, and that the player is not on a boat.
        /// </summary>
        internal bool Owns(PlayerMovement target)
        {
            return active && target != null && ReferenceEquals(target, movement) &&
                   player != null && ReferenceEquals(player.Movement, target) &&
                   !target.OnBoat && bodyRigidbody != null;
        }

        /// <summary>Temporarily anchors vanilla water physics at his real head. Returns false while
        /// anything other than the exact active player/mode, or if a required reference is gone.</summary>
        internal bool TryGetPhysicalWaterHead(
            PlayerMovement target,
            out Transform cameraTransform,
            out Vector3 savedCameraPosition,
            out Vector3 physicalHeadPosition)
        {
            cameraTransform = null;
            savedCameraPosition = Vector3.zero;
            physicalHeadPosition = Vector3.zero;
            if (!Owns(target) || !hasWaterHeadOffset || player.Transform == null ||
                player.CamObject == null)
            {
                return false;
            }

            cameraTransform = player.CamObject;
            savedCameraPosition = cameraTransform.position;
            // The head is rebuilt from the stored local offset and the player transform,
            // independent of where the camera object currently sits.
            physicalHeadPosition = player.Transform.TransformPoint(waterHeadLocalOffset);
            return true;
        }

        /// <summary>
        /// Matches any component whose nearest Player parent is the bound local player, and only
        /// while the mode is active.
        /// </summary>
        internal bool Owns(Component target)
        {
            if (!active || player == null || target == null)
            {
                return false;
            }

            return ReferenceEquals(target.GetComponentInParent<Player>(), player);
        }

        /// <summary>
        /// Hands back the camera object, its current position, and the head-height point above the
        /// feet.
        /// </summary>
        internal bool TryGetInteractionCamera(Component target, out Transform cameraTransform,
            out Vector3 savedCameraPosition, out Vector3 interactionPosition)
        {
            cameraTransform = null;
            savedCameraPosition = Vector3.zero;
            interactionPosition = Vector3.zero;
            if (!Owns(target) || player.CamObject == null)
            {
                return false;
            }

            cameraTransform = player.CamObject;
            savedCameraPosition = cameraTransform.position;
            interactionPosition = InteractionOrigin;
            return true;
        }

        /// <summary>
        /// Tick order: advance the clock, build input from the buttons and the movement component's
        /// move vector, update the air-kick lock candidate, perceive the scene, step the sim, then
        /// let combat process the sim's events and tick.
        /// </summary>
        private void SimTick()
        {
            clock += K.SIMULATION_DT;
            Vector2 move = movement.Input;
            bool inputAllowed = player != null && !player.BlockInputs;
            BeltaLin.Core.Input input = buttons.ToInput(yaw, pitch, move.x, move.y, inputAllowed);
            combat.UpdateAirKickLockCandidate();
            SimEnvironment environment = BuildEnvironment();
            lastEnvironment = environment;
            sim.Tick(input, environment);
            combat.HandleEvents();
            combat.Tick();
        }

        /// <summary>
        /// Keeps the first contact whose normal is mostly horizontal (|y| &lt; 0.7) and whose dot
        /// with the converted velocity is below -0.5. For example, moving along +X into a normal of
        /// (-1,0,0) gives -1, which counts as blocked.
        /// </summary>
        private void UpdateBlockedContact()
        {
            hasBlockedNormal = false;
            Vec3 velocity = sim.Velocity();
            Vector3 travel = FisterUnits.DirToUnity(velocity);
            for (int i = 0; i < contactNormals.Count; i++)
            {
                Vector3 normal = contactNormals[i];
                if (Mathf.Abs(normal.y) < 0.7f && Vector3.Dot(travel, normal) < -0.5f)
                {
                    blockedNormal = normal;
                    hasBlockedNormal = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Runs the movement sim's perception step against the real world: a downward sphere
        /// sweep for the ground and a capsule sweep along the travel direction for walls.
        /// </summary>
        private SimEnvironment BuildEnvironment()
        {
            SimEnvironment env = new SimEnvironment();
            Vector3 feet = Feet;
            // Position is the body centre in sim units, derived from the world feet.
            env.position = FisterUnits.BodyCentreFromFeet(feet, scale);
            env.dead = player != null && player.Vitals != null && player.Vitals.Health <= 0;
            env.gravity = K.DEFAULT_GRAVITY;

            // Sweep radius is the capsule radius times the larger horizontal scale, at least 0.05;
            // radius 0.3 at unit scale gives 0.3.
            float probeR = Mathf.Max(0.05f,
                capsule.radius * Mathf.Max(capsule.transform.lossyScale.x,
                    capsule.transform.lossyScale.z));
            // The sphere starts probeR + 0.05 above the feet with radius 0.9·probeR and sweeps 6
            // units down, ignoring triggers.
            int groundHitCount = Physics.SphereCastNonAlloc(
                feet + Vector3.up * (probeR + 0.05f), probeR * 0.9f, Vector3.down, groundHits,
                6f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            // Keeps the nearest hit that is not the player and not a non-kinematic rigidbody.
            for (int i = 0; i < groundHitCount; i++)
            {
                RaycastHit hit = groundHits[i];
                if (hit.collider == null || IsOwnCollider(hit.collider))
                {
                    continue;
                }

                Rigidbody body = hit.collider.attachedRigidbody;
                if (body != null && !body.isKinematic)
                {
                    continue;  // never stand on a persistent moving body
                }

                if (hit.distance < best)
                {
                    best = hit.distance;
                    // Sim space is Z-up: +Z is away from the ground, like unity's groundNormal.
                    env.groundNormal = FisterUnits.DirToSim(hit.normal);
                }
            }

            if (best < float.MaxValue)
            {
                // Subtracting the start offset leaves the gap below the feet. With probeR 0.3 the
                // sphere's bottom starts 0.08 above the feet, so a hit distance of 0.40 gives a
                // clearance of 0.32.
                float ground = Mathf.Max(0f, best - 0.05f - probeR * 0.1f);
                env.groundClearance = ground / scale;
                // Support needs both proximity and an upward-facing contact normal.
                if (ground < 0.12f * scale && env.groundNormal.z >= 0.5f)
                {
                    env.groundSupport = true;
                    env.groundClearance = 0f;
                }
            }
            else
            {
                // With no ground within the sweep, clearance is the full 6 units converted to sim
                // units.
                env.groundClearance = 6f / scale;
            }

            // Contact mirror: cast the capsule along the travel direction.
            stepUp = false;
            Vec3 travelVec = sim.Velocity();
            float speed = travelVec.Length();
            // Walls are only probed while the sim speed exceeds 0.5 sim units.
            if (speed > 0.5f)
            {
                Vector3 worldVelocity = FisterUnits.DirToUnity(travelVec) * scale;
                Vector3 dir = worldVelocity.normalized;
                // Sweep length is twice one tick of travel plus 0.05, so a wall is seen slightly
                // before it is reached.
                float stride = speed * scale * K.SIMULATION_DT * 2f + 0.05f;

                // Endpoints of the capsule's inner segment in world space, scaled by the
                // transform's vertical scale.
                Vector3 origin = capsule.transform.TransformPoint(capsule.center);
                float halfSeg = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius) *
                                capsule.transform.lossyScale.y;
                float sweepRadius = Mathf.Max(0.05f, probeR * 0.95f);
                Vector3 p0 = origin + Vector3.up * halfSeg;
                Vector3 p1 = origin - Vector3.up * halfSeg;

                int hitCount = Physics.CapsuleCastNonAlloc(
                    p0, p1, sweepRadius, dir, travelHits, stride, ~0, QueryTriggerInteraction.Ignore);

                // Gather every non-owned, non-moving hit and take the nearest by distance.
                float nearest = float.MaxValue;
                RaycastHit primary = default;

                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit hit = travelHits[i];
                    if (hit.collider == null || IsOwnCollider(hit.collider))
                    {
                        continue;
                    }

                    Rigidbody body = hit.collider.attachedRigidbody;
                    if (body != null && !body.isKinematic)
                    {
                        continue;
                    }

                    if (hit.distance < nearest)
                    {
                        nearest = hit.distance;
                        primary = hit;
                    }
                }

                if (nearest < float.MaxValue)
                {
                    // Steep means |normal.y| < 0.7, roughly steeper than 46°.
                    bool steep = Mathf.Abs(primary.normal.y) < 0.7f;
                    // Do not classify a grounded upward ramp as a wall; the normal gate keeps
                    // grounded slopes passable while rejecting downward-facing or airborne cases.
                    bool grounded = env.groundSupport || sim.IsGrounded();
                    // A gentle upward-facing hit while grounded counts as walkable when vertical
                    // speed is no more than half the horizontal speed plus 0.01.
                    bool walkableSlope = !steep && primary.normal.y > 0f && grounded &&
                                          worldVelocity.y <= 0.5f *
                                          new Vector2(worldVelocity.x, worldVelocity.z).magnitude + 0.01f;
                    // Step assist only applies to steep hits while grounded and moving mostly
                    // horizontally.
                    if (!walkableSlope && steep && grounded)
                    {
                        // Grounded curb/ledge assist: both the test below and the later vertical
                        // lift use StepHeight * scale.
                        if (Mathf.Abs(worldVelocity.y) < 0.5f *
                                new Vector2(worldVelocity.x, worldVelocity.z).magnitude + 0.01f)
                        {
                            Vector3 stepOffset = Vector3.up * (StepHeight * scale);
                            Vector3 liftedP0 = p0 + stepOffset;
                            Vector3 liftedP1 = p1 + stepOffset;
                            // The capsule raised by StepHeight·scale must not already overlap
                            // anything but the player's own colliders, or there is no room to
                            // stand on the ledge.
                            if (!OverlapsOtherCollider(liftedP0, liftedP1, sweepRadius))
                            {
                                // Sweeps the raised capsule horizontally over the same length; a
                                // clear path means the obstacle is a ledge to step onto.
                                if (!Physics.CapsuleCast(liftedP0, liftedP1, sweepRadius,
                                        new Vector3(dir.x, 0f, dir.z).normalized, stride,
                                        ~0, QueryTriggerInteraction.Ignore))
                                {
                                    walkableSlope = true;
                                    stepUp = true;
                                }
                            }
                        }
                    }
                    // Only hits that are neither walkable nor climbable become a sim contact.
                    if (!walkableSlope)
                    {
                        env.contact = true;
                        env.contactNormal = FisterUnits.DirToSim(primary.normal);
                        env.contactPoint = FisterUnits.PosToSim(primary.point, scale);
                    }
                }
            }

            // When the sweep found nothing but the last physics step recorded an opposing wall
            // normal, that wall is reported instead.
            if (!env.contact && hasBlockedNormal && speed > 0.5f &&
                Vector3.Dot(FisterUnits.DirToUnity(travelVec), blockedNormal) < 0f)
            {
                // Fall back to the collision resolver's normal so the wall state stays observable.
                env.contact = true;
                env.contactNormal = FisterUnits.DirToSim(blockedNormal);
                // The contact point is placed one probe radius back along the normal in sim x and
                // y, at the body centre's height.
                env.contactPoint = env.position.Sub(new Vec3(
                    env.contactNormal.x * probeR / scale,
                    env.contactNormal.y * probeR / scale,
                    0f));
            }

            return env;
        }

        /// <summary>
        /// While the sim's hit-freeze timer runs, the body is held still.
        /// </summary>
        private void ApplyVelocity()
        {
            Vec3 velocity = sim.HitFreezeTimer() > 0f ? new Vec3() : sim.Velocity();
            Vector3 world = FisterUnits.DirToUnity(velocity) * scale;
            // Ground stickiness: pin downward to ground while grounded so the body rests on the floor.
            if (sim.IsGrounded() && lastEnvironment.groundSupport && world.y <= 0.01f)
            {
                Vector3 normal = FisterUnits.DirToUnity(lastEnvironment.groundNormal);
                if (normal.y > 0.5f)
                {
                    world = Vector3.ProjectOnPlane(world, normal);
                }
                world.y -= 2f * scale;
            }
            // Casts down from StepHeight above the capsule top, just ahead of the body, to find
            // the ledge surface. A rise between 0.02 and StepHeight·scale lifts the body by the
            // rise plus 0.02; at scale 1 a 0.4 ledge lifts it 0.42. If the first hit is the
            // player's own collider, no lift happens.
            if (stepUp)
            {
                stepUp = false;
                Vector3 horizVel = new Vector3(world.x, 0f, world.z);
                if (horizVel.sqrMagnitude > 0.01f)
                {
                    float probeR = capsule.radius * Mathf.Max(
                        capsule.transform.lossyScale.x, capsule.transform.lossyScale.z);
                    Vector3 origin = capsule.transform.TransformPoint(capsule.center);
                    float halfSeg = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius) *
                                    capsule.transform.lossyScale.y;
                    RaycastHit stepHit;
                    if (Physics.Raycast(origin + Vector3.up * (halfSeg + StepHeight * scale) +
                                        horizVel.normalized * (probeR + 0.2f * scale),
                            Vector3.down, out stepHit, halfSeg * 2f + (StepHeight + probeR) * scale,
                            ~0, QueryTriggerInteraction.Ignore) &&
                        !IsOwnCollider(stepHit.collider))
                    {
                        float rise = stepHit.point.y - Feet.y;
                        if (rise > 0.02f && rise <= StepHeight * scale)
                        {
                            bodyRigidbody.position += Vector3.up * (rise + 0.02f);
                        }
                    }
                }
            }

            // Velocity is set directly, so the native movement's own velocity is replaced for this
            // step.
            bodyRigidbody.linearVelocity = world;
            // These writes keep the private state other game code reads consistent with the
            // simulated body, with Feet read after any lift.
            bool grounded = sim.IsGrounded() && lastEnvironment.groundSupport;
            SetBacking(GroundedField, movement, grounded);
            SetBacking(SprintingField, movement, sim.SprintChargeTimer() > 0f);
            SetBacking(VelocityField, movement, world);
            SetBacking(VelocityMagnitudeField, movement, world.sqrMagnitude);
            SetBacking(FeetField, movement, Feet);

            // Passes horizontal speed, vertical speed and total speed to the camera.
            if (playerCamera != null)
            {
                playerCamera.SetMoveValues(new Vector3(world.x, 0f, world.z).magnitude,
                    world.y, world.magnitude);
            }
        }

        private static void SetBacking(FieldInfo field, object target, object value)
        {
            if (field != null && target != null)
            {
                field.SetValue(target, value);
            }
        }

        /// <summary>
        /// Matches the player's root transform and every collider below it.
        /// </summary>
        internal bool IsOwnCollider(Collider collider)
        {
            return collider != null && player != null &&
                   (collider.transform == player.transform || collider.transform.IsChildOf(player.transform));
        }

        /// <summary>
        /// True when the raised capsule touches any collider that is not the player's own, ignoring
        /// triggers.
        /// </summary>
        private bool OverlapsOtherCollider(Vector3 p0, Vector3 p1, float radius)
        {
            int count = Physics.OverlapCapsuleNonAlloc(p0, p1, radius, liftedOverlaps, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (!IsOwnCollider(liftedOverlaps[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches a collider under any Player, not only the local one.
        /// </summary>
        internal bool IsPlayerCollider(Collider collider)
        {
            return collider != null && collider.GetComponentInParent<Player>() != null;
        }

        // Damage is given in percentage-of-max-health units and applied through the vitals' own
        // damage path.
        internal void ApplySelfDamage(float amount, Vector3 at)
        {
            if (amount <= 0f)
            {
                return;
            }
            if (player == null || player.Vitals == null)
            {
                return;
            }

            // The sim amount is scaled by max health over K.BASE_HEALTH; with a maximum of 200 and
            // a base of 100, an amount of 25 becomes 50.
            int maxHealth = MaximumHealthField != null ? (int)MaximumHealthField.GetValue(player.Vitals) : 100;
            float healthUnits = Mathf.Max(1, maxHealth) / K.BASE_HEALTH;
            int vanillaDamage = Mathf.RoundToInt(amount * healthUnits);
            // Amounts that round to zero are dropped without calling the vitals.
            if (vanillaDamage <= 0)
            {
                return;
            }

            // The knockback points along the camera forward with a magnitude of 4·scale.
            player.Vitals.TakeDamage(vanillaDamage, at, CameraForward * (4f * scale), false);
        }

        /// <summary>
        /// Returns true when the hit is absorbed. That happens when the sim is parrying, or is
        /// invulnerable and the hit does not ignore invulnerability; it always returns false while
        /// the mode is inactive.
        /// </summary>
        internal bool ResolveIncomingDamage(int amount, Vector3 position, Vector3 force,
            bool ignoreInvulnerability)
        {
            if (!active)
            {
                return false;
            }

            // Only parry or invulnerability absorb the incoming damage.
            if (!sim.IsParrying() &&
                (ignoreInvulnerability || !sim.IsInvulnerable()))
            {
                return false;
            }

            // A parry marks success, shows a short impact frame and lets combat react to the parry
            // event at once.
            if (sim.IsParrying())
            {
                sim.MarkParrySuccessful(BeltaLin.Core.Event.PARRY_STANDING);
                animator.TriggerImpactFrame(0.08f);
                combat.HandleEvents();
            }

            return true;
        }

        /// <summary>
        /// Returns false only while the mode is inactive. Otherwise the push is either absorbed by
        /// a parry or invulnerability, or handed to the sim.
        /// </summary>
        internal bool ResolveKnockback(Vector3 force)
        {
            if (!active)
            {
                return false;
            }

            if (sim.IsParrying() || sim.IsInvulnerable())
            {
                if (sim.IsParrying())
                {
                    sim.MarkParrySuccessful(BeltaLin.Core.Event.PARRY_STANDING);
                    animator.TriggerImpactFrame(0.08f);
                    combat.HandleEvents();
                }
                return true;
            }

            Vec3 velocity = FisterUnits.VelocityToSim(force, scale);
            // Strength is force magnitude over max(1, 20·scale), clamped to 0..1; a force of 10 at
            // scale 1 gives 0.5.
            float strength = Mathf.Clamp01(force.magnitude / Mathf.Max(1f, 20f * scale));
            sim.OnHitByAttack(strength, velocity);
            return true;
        }

        /// <summary>
        /// Runs only for the bound camera while the mode is active. It keeps the camera's rotation
        /// and moves it back along its forward from a point above the feet.
        /// </summary>
        internal void OnCameraLateUpdate(PlayerCamera camera)
        {
            if (!active || player == null || camera == null || camera != playerCamera)
            {
                return;
            }

            try
            {
                Camera unityCamera = camera.Cam;
                if (unityCamera == null)
                {
                    return;
                }

                Quaternion cameraRotation = unityCamera.transform.rotation;
                Vector3 forward = cameraRotation * Vector3.forward;
                Vector3 origin = Feet;
                Vector3 target = origin + Vector3.up * (scale * CameraTargetHeight);
                unityCamera.transform.SetPositionAndRotation(target - forward * (scale * CameraDistance),
                    cameraRotation);
                if (bodyRenderer == null)
                {
                    // The body renderer is created on first use and kept until Shutdown.
                    bodyRenderer = new BodyRenderer("BeltaLinBody");
                }

                // Frame time is clamped to 0..0.1 s so a long frame cannot jump the animation.
                float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
                animationTime += dt;
                PoseInput poseInput = new PoseInput();
                poseInput.dt = dt;
                poseInput.time = animationTime;
                poseInput.yaw = yaw;
                poseInput.pitch = pitch;
                poseInput.velocity = sim.Velocity();
                poseInput.position = FisterUnits.BodyCentreFromFeet(origin, scale);
                poseInput.forceRagdoll = sim.IsLimp();
                poseInput.hasGround = lastEnvironment.groundSupport;
                // Ground height is the last environment's body centre minus the body-centre
                // height, in sim units.
                poseInput.groundZ = lastEnvironment.position.z - FisterUnits.BodyCentre;
                // A wall hint is given only for mostly horizontal contact normals.
                poseInput.hasWall = lastEnvironment.contact &&
                                    Mathf.Abs(lastEnvironment.contactNormal.z) < 0.7f;
                poseInput.wallPoint = lastEnvironment.contactPoint.Copy();
                poseInput.wallNormal = lastEnvironment.contactNormal.Copy();
                pose = animator.Update(sim, poseInput);
                bodyRenderer.Draw(pose, origin, yaw, unityCamera, cameraRotation, 0f);
                // The drawn body is scaled to match the player's capsule.
                bodyRenderer.go.transform.localScale = Vector3.one * scale;
                bodyRenderer.Visible = true;
            }
            catch (System.Exception ex)
            {
                if (!warnedMissingBody)
                {
                    FisterPlugin.Log.LogError("Fister body update failed; restoring How to Fish appearance: " + ex);
                    warnedMissingBody = true;
                }

                modeEnabled = false;
                ExitMode();
            }
        }

        /// <summary>
        /// Restores native state and destroys the body renderer, so a later entry creates a new
        /// one.
        /// </summary>
        internal void Shutdown()
        {
            ExitMode();
            if (bodyRenderer != null)
            {
                bodyRenderer.Destroy();
                bodyRenderer = null;
            }
        }

        /// <summary>
        /// Shows the control hint only while the mode is active.
        /// </summary>
        private void OnGUI()
        {
            if (active)
            {
                GUI.Label(new Rect(12f, 12f, 520f, 24f),
                    "BeltaLin  |  LMB fist/charge  RMB parry  G grab/throw  F8 toggle");
            }
        }

        private void OnDestroy()
        {
            Shutdown();
        }
    }
}
