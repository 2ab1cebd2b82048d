// A plain stand-in for the game's server, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using BeltaLin;
using UnityEngine;

/// <summary>The server applies hits on creatures this client does not own.</summary>
public class Server : MonoBehaviour
{
    public static Server Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitCreature(Creature creature, Player attacker, int damage, Vector3 point, Vector3 direction)
    {
        if (creature != null && !creature.IsDead) creature.Damage(damage);
    }
}
