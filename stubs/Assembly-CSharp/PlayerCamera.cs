// A plain stand-in for the game's first-person camera, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using BeltaLin;
using UnityEngine;

/// <summary>
/// Sits on the player's head (CamObject). Each frame puts the camera at the head, turned by the
/// look the host sets (Yaw, Pitch in degrees; positive pitch looks up), bobbing with the walking
/// speed while view bobbing is on, and keeps the player's look yaw in step.
/// </summary>
public class PlayerCamera : MonoBehaviour
{
    private const float BobHeight = 0.03f;
    private const float BobStepsPerMetre = 1.2f;
    private const float BobFullSpeed = 4f;

    private static PlayerCamera _instance;

    public Camera Cam;
    public Transform CamTransform;
    public float Yaw;
    public float Pitch;

    private bool _viewBobbingEnabled = true;
    private float _horizontalSpeed;
    private float _verticalSpeed;
    private float _speed;
    private float _bobPhase;

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    /// <summary>Turns the head bob of the player's camera on or off.</summary>
    public static void SetViewBobbing(bool enabled)
    {
        if (_instance != null) _instance._viewBobbingEnabled = enabled;
    }

    /// <summary>The movement's speeds this step (horizontal, vertical, total), which drive the bob.</summary>
    public void SetMoveValues(float horizontalSpeed, float verticalSpeed, float speed)
    {
        _horizontalSpeed = horizontalSpeed;
        _verticalSpeed = verticalSpeed;
        _speed = speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = GetComponentInParent<Player>();
        Transform head = player != null && player.CamObject != null ? player.CamObject : transform;
        Quaternion yaw = Quaternion.Euler(0f, Yaw, 0f);
        if (player != null) player.CurPlayerRot = yaw;
        if (CamTransform == null) return;

        // The bob only shows while walking on level ground: it fades out with the speed and while rising or falling.
        float bob = 0f;
        if (_viewBobbingEnabled && _speed > 0.01f)
        {
            _bobPhase += _horizontalSpeed * BobStepsPerMetre * Mathf.PI * Time.deltaTime;
            float weight = Mathf.Clamp01(_horizontalSpeed / BobFullSpeed) * Mathf.Clamp01(1f - Mathf.Abs(_verticalSpeed));
            bob = BobHeight * weight * Mathf.Sin(_bobPhase);
        }
        CamTransform.SetPositionAndRotation(head.position + Vector3.up * bob, Quaternion.Euler(-Pitch, Yaw, 0f));
    }
}
