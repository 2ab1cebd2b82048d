// A plain stand-in for the game's own punching, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using BeltaLin;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The game's punch, from the left mouse button: PunchInput on the press, PunchInputCanceled on the release.</summary>
public class PlayerPunching : MonoBehaviour
{
    private int _damage = 10;

    private void Update()
    {
        Player player = GetComponentInParent<Player>();
        if (player != null && player.BlockInputs) return;
        ButtonControl button = Mouse.current.leftButton;
        if (button.wasPressedThisFrame) PunchInput();
        if (button.wasReleasedThisFrame) PunchInputCanceled();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PunchInput()
    {
        GameInputTrace.Count("PlayerPunching.PunchInput");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PunchInputCanceled()
    {
        GameInputTrace.Count("PlayerPunching.PunchInputCanceled");
    }
}
