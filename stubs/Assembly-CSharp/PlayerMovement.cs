// A plain stand-in for the game's player movement, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using BeltaLin;
using UnityEngine;

/// <summary>
/// The game's own walking: moves the rigidbody from Input relative to the look yaw, leaves the
/// vertical velocity to the rigidbody's gravity, probes the ground under the feet and checks the
/// head against the water height. The capsule collider sits on the same GameObject.
/// </summary>
public class PlayerMovement : MonoBehaviour
{
    private const float WalkSpeed = 4f;
    private const float SprintSpeed = 7f;
    private const float JumpSpeed = 5f;
    private const float CrouchHeightFactor = 0.6f;
    private const float GroundProbeRadius = 0.25f;
    private const float GroundProbeLift = 0.1f;
    private const float GroundProbeReach = 0.2f;

    /// <summary>The water surface's height; the head below it is underwater.</summary>
    public static float WaterHeight = float.NegativeInfinity;

    public bool OnBoat;
    /// <summary>The move input: x strafes right, y walks forward.</summary>
    public Vector2 Input;

    public bool UnderWater { get; private set; }
    public bool Grounded { get; private set; }
    public bool Sprinting { get; private set; }
    public Vector3 Velocity { get; private set; }
    public float VelMagSqr { get; private set; }
    public Vector3 CurFeetWorldPos { get; private set; }

    private float _origColHeight;
    private CapsuleCollider _capsule;
    private bool _crouching;
    private readonly RaycastHit[] _groundHits = new RaycastHit[16];

    private Player OwnPlayer { get { return GetComponent<Player>(); } }

    private Rigidbody Body()
    {
        Player player = OwnPlayer;
        return player != null && player.Rigidbody != null ? player.Rigidbody : GetComponent<Rigidbody>();
    }

    private void Start()
    {
        Capsule();
    }

    /// <summary>The capsule, its full height captured the first time it is needed.</summary>
    private CapsuleCollider Capsule()
    {
        if (_capsule == null)
        {
            _capsule = GetComponent<CapsuleCollider>();
            if (_capsule != null) _origColHeight = _capsule.height;
        }
        return _capsule;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Player player = OwnPlayer;
        Rigidbody body = Body();
        if (body == null) return;
        Quaternion look = player != null ? player.CurPlayerRot : Quaternion.identity;
        Vector2 input = player != null && player.BlockInputs ? Vector2.zero : Input;
        Vector3 wish = look * Vector3.right * input.x + look * Vector3.forward * input.y;
        wish.y = 0f;
        if (wish.sqrMagnitude > 1f) wish = wish.normalized;
        float speed = Sprinting ? SprintSpeed : WalkSpeed;
        Vector3 velocity = body.linearVelocity;
        velocity.x = wish.x * speed;
        velocity.z = wish.z * speed;
        body.linearVelocity = velocity;

        CurFeetWorldPos = Feet(body);
        Grounded = ProbeGround(CurFeetWorldPos);
        Velocity = velocity;
        VelMagSqr = velocity.sqrMagnitude;
        if (player != null && player.Camera != null)
            player.Camera.SetMoveValues(new Vector3(velocity.x, 0f, velocity.z).magnitude, velocity.y, velocity.magnitude);
        UnderWaterCheck();
    }

    private Vector3 Feet(Rigidbody body)
    {
        CapsuleCollider capsule = Capsule();
        if (capsule == null) return body.position;
        Bounds bounds = capsule.bounds;
        return new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
    }

    /// <summary>A short sphere cast down from just above the feet; the player's own colliders do not count.</summary>
    private bool ProbeGround(Vector3 feet)
    {
        Vector3 origin = feet + Vector3.up * (GroundProbeRadius + GroundProbeLift);
        int count = Physics.SphereCastNonAlloc(origin, GroundProbeRadius, Vector3.down, _groundHits,
            GroundProbeReach, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider hit = _groundHits[i].collider;
            if (hit != null && !hit.transform.IsChildOf(transform)) return true;
        }
        return false;
    }

    /// <summary>Adds the force to the rigidbody's velocity. Patched by the plug-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Knockback(Vector3 force)
    {
        Rigidbody body = Body();
        if (body != null) body.linearVelocity += force;
    }

    /// <summary>Underwater while the head (the camera's object) is below the water height.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UnderWaterCheck()
    {
        Player player = OwnPlayer;
        Transform head = player != null && player.CamObject != null ? player.CamObject : transform;
        UnderWater = head.position.y < WaterHeight;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpInput()
    {
        GameInputTrace.Count("PlayerMovement.JumpInput");
        Rigidbody body = Body();
        if (!Grounded || body == null) return;
        Vector3 velocity = body.linearVelocity;
        velocity.y = JumpSpeed;
        body.linearVelocity = velocity;
        Grounded = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SprintInput()
    {
        GameInputTrace.Count("PlayerMovement.SprintInput");
        Sprinting = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SprintInputCanceled()
    {
        GameInputTrace.Count("PlayerMovement.SprintInputCanceled");
        Sprinting = false;
    }

    /// <summary>Shortens the capsule to a crouch, keeping its bottom where it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrouchInput()
    {
        GameInputTrace.Count("PlayerMovement.CrouchInput");
        CapsuleCollider capsule = Capsule();
        if (_crouching || capsule == null) return;
        _crouching = true;
        Reshape(capsule, _origColHeight * CrouchHeightFactor);
    }

    /// <summary>Stands back up to the full height, keeping the capsule's bottom where it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrouchInputCanceled()
    {
        GameInputTrace.Count("PlayerMovement.CrouchInputCanceled");
        CapsuleCollider capsule = Capsule();
        if (!_crouching || capsule == null) return;
        _crouching = false;
        Reshape(capsule, _origColHeight);
    }

    private static void Reshape(CapsuleCollider capsule, float height)
    {
        capsule.center += Vector3.up * ((height - capsule.height) * 0.5f);
        capsule.height = height;
    }
}
