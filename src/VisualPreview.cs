/*
 * Replaces the local player's look with a drawn body. While active, it disables the player's
 * renderers and records their prior states. On each camera late update it pulls the camera back
 * behind the body and draws a fixed idle pose at the capsule's feet. F8 is caught both by the
 * Input System poll in Update and by the OnGUI key event, with a per-frame guard. A player change,
 * disabling or shutdown restores the recorded renderer states.
 */
using System;
using System.Collections.Generic;
using BeltaLin.Body;
using BeltaLin.Core;
using UnityEngine;
using Pose = BeltaLin.Core.Pose;
namespace BeltaLin
{
    internal sealed class VisualPreview : MonoBehaviour
    {
        private const float PreviewCameraDistance = 6f;
        private const float CameraTargetHeight = 1.45f;
        /// <summary>
        /// Keeps each hidden renderer's enabled flag from before hiding, so restore returns it to
        /// that flag, not always to enabled.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _rendererStates =
            new Dictionary<Renderer, bool>();
        private readonly Pose _idlePose = CreateIdlePose();
        private Player _player;
        private BodyRenderer _body;
        /// <summary>
        /// Starts true, so the preview takes over as soon as a local player exists.
        /// </summary>
        private bool _active = true;
        private bool _warned;
        private bool _warnedCollider;
        private int _lastToggleFrame = -1;

        private void Update()
        {
            bool controlWasPressed = false;
            // A failure here only skips this poll; OnGUI can still see F8.
            try
            {
                var keyboard = UnityEngine.InputSystem.Keyboard.current;
                controlWasPressed = keyboard != null &&
                    keyboard.f8Key.wasPressedThisFrame;
            }
            catch (Exception)
            {
            }
            if (controlWasPressed) TogglePreview();

            var player = Player.LocalPlayer;
            // The old player's renderers are restored before the reference moves, because the map
            // holds only renderers of the tracked player.
            if (_player != player)
            {
                RestorePlayerRenderers();
                _player = player;
                if (_body != null) _body.Visible = false;
            }
            if (!_active || _player == null)
            {
                if (_body != null) _body.Visible = false;
                return;
            }

            // Runs every frame, so renderers the player gains later are hidden too, while ones
            // already recorded keep their first state.
            HidePlayerRenderers();
        }

        internal void OnCameraLateUpdate(PlayerCamera playerCamera)
        {
            if (!_active || _player == null || playerCamera == null ||
                playerCamera != _player.Camera) return;
            try
            {
                var camera = playerCamera.Cam;
                if (camera == null) return;
                var capsule = _player.Movement != null ?
                    _player.Movement.GetComponent<CapsuleCollider>() : null;
                if (capsule == null)
                    capsule = _player.GetComponentInChildren<CapsuleCollider>(true);
                if (capsule == null)
                {
                    if (!_warnedCollider)
                    {
                        FisterPlugin.Log.LogWarning("Could not find the local player's capsule collider; the appearance preview is waiting.");
                        _warnedCollider = true;
                    }
                    return;
                }
                var bounds = capsule.bounds;
                Vector3 feet = new Vector3(bounds.center.x, bounds.min.y,
                                           bounds.center.z);
                // For example, a capsule 1.48 tall gives a scale of about 0.5, so the target sits
                // about 0.73 above the feet and the camera about 3 behind it. The 0.05 floor keeps
                // a tiny capsule from collapsing the camera onto the target.
                float scale = Mathf.Max(0.05f,
                    bounds.size.y / FisterUnits.DrawnHeight);
                Quaternion cameraRotation = camera.transform.rotation;
                Vector3 forward = cameraRotation * Vector3.forward;
                Vector3 target = feet + Vector3.up *
                    (scale * CameraTargetHeight);
                // The rotation is kept, so look input still turns the camera; only its position
                // orbits the target.
                camera.transform.SetPositionAndRotation(
                    target - forward * (scale * PreviewCameraDistance),
                    cameraRotation);

                if (_body == null)
                    _body = new BodyRenderer("BeltaLinBody");
                // Unity yaw is in degrees about Y; Draw receives it in radians.
                float bodyYaw = _player.CurPlayerRot.eulerAngles.y *
                    Mathf.Deg2Rad;
                _body.Draw(_idlePose, feet, bodyYaw, camera, cameraRotation, 0f);
                _body.go.transform.localScale = Vector3.one * scale;
                _body.Visible = true;
            }
            catch (Exception e)
            {
                // The error is logged once, not every frame, but the body is hidden on every
                // failure.
                if (!_warned)
                {
                    FisterPlugin.Log.LogError("Appearance preview failed: " + e);
                    _warned = true;
                }
                if (_body != null) _body.Visible = false;
            }
        }

        /// <summary>
        /// Built once for the field; only the part positions are set, with the arms at ±0.70 and
        /// the legs at ±0.25 on X.
        /// </summary>
        private static Pose CreateIdlePose()
        {
            var pose = new Pose();
            pose.parts[Pose.TORSO].position = new Vec3(0f, 0.50f, 0f);
            pose.parts[Pose.HEAD].position = new Vec3(0f, 1.30f, 0f);
            pose.parts[Pose.ARM_L].position = new Vec3(-0.70f, 1.00f, 0f);
            pose.parts[Pose.ARM_R].position = new Vec3(0.70f, 1.00f, 0f);
            pose.parts[Pose.LEG_L].position = new Vec3(-0.25f, 0f, 0f);
            pose.parts[Pose.LEG_R].position = new Vec3(0.25f, 0f, 0f);
            return pose;
        }

        private void SetActive(bool value)
        {
            // A call with the current value does nothing, so renderers aren't hidden or restored
            // again and no log line repeats.
            if (_active == value) return;
            _active = value;
            if (!_active)
            {
                RestorePlayerRenderers();
                if (_body != null) _body.Visible = false;
                FisterPlugin.Log.LogInfo("Appearance preview disabled; vanilla model and camera are restored.");
            }
            else
            {
                HidePlayerRenderers();
                FisterPlugin.Log.LogInfo("Appearance preview enabled. Press F8 to restore the vanilla view.");
            }
        }

        private void TogglePreview()
        {
            // Update and OnGUI can both see the same F8 press, and OnGUI may run several times in
            // a frame; the frame check allows one toggle.
            if (_lastToggleFrame == Time.frameCount) return;
            _lastToggleFrame = Time.frameCount;
            SetActive(!_active);
        }

        private void HidePlayerRenderers()
        {
            if (_player == null) return;
            var renderers = _player.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null) continue;
                // Only the first sighting records a state, so later calls, which find the renderer
                // already disabled, don't overwrite it.
                if (!_rendererStates.ContainsKey(renderer))
                    _rendererStates.Add(renderer, renderer.enabled);
                renderer.enabled = false;
            }
        }

        private void RestorePlayerRenderers()
        {
            foreach (var state in _rendererStates)
                if (state.Key != null) state.Key.enabled = state.Value;
            _rendererStates.Clear();
        }

        internal void Shutdown()
        {
            RestorePlayerRenderers();
            if (_body != null) { _body.Destroy(); _body = null; }
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void OnGUI()
        {
            // Use marks the key event as consumed so other GUI code ignores it.
            UnityEngine.Event current = UnityEngine.Event.current;
            if (current != null && current.type == UnityEngine.EventType.KeyDown &&
                current.keyCode == KeyCode.F8)
            {
                TogglePreview();
                current.Use();
            }
            if (_active)
            {
                GUI.Label(new Rect(12f, 12f, 460f, 24f),
                    "BeltaLin appearance preview  |  F8: restore vanilla view");
            }
        }
    }
}
