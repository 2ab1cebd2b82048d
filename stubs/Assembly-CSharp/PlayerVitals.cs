// A plain stand-in for the game's player health component, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerVitals : MonoBehaviour
{
    public int Health = 100;
    private int _maxHealth = 100;

    /// <summary>Lowers Health by the amount, never below 0. Patched by the plug-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int amount, Vector3 pos, Vector3 force, bool ignoreInvulnerability)
    {
        Health = Mathf.Max(0, Health - amount);
    }
}
