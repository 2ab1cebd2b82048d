// A plain stand-in for the game's fish (creatures) and their network owner, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using BeltaLin;
using UnityEngine;

/// <summary>Who owns a networked object.</summary>
public class NetworkOwner
{
    /// <summary>True when this client owns it, so hits apply locally instead of through the server.</summary>
    public bool IsLocalClient { get; set; }
}

/// <summary>A fish: it has health and dies at 0.</summary>
public class Creature : MonoBehaviour
{
    public int Health = 100;
    public NetworkOwner Owner { get; set; }
    public bool IsDead { get { return Health <= 0; } }

    /// <summary>
    /// A hit this client applies itself: the damage comes off Health, the impulse pushes the
    /// creature's rigidbody if it has one. The four flags mark kinds of hit the caller passes as
    /// false; this stand-in does not tell them apart.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalHit(Transform hitTransform, Vector3 point, Vector3 direction, Player attacker, int damage,
        bool flag1, Vector3 impulse, bool flag2, bool flag3, bool flag4)
    {
        if (IsDead) return;
        Damage(damage);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.AddForce(impulse, ForceMode.VelocityChange);
    }

    internal void Damage(int amount)
    {
        Health = Mathf.Max(0, Health - amount);
    }
}
