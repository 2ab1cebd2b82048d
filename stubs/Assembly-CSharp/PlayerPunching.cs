// A plain stand-in for the game's own punching, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using BeltaLin;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The game's punch: the left mouse button winds it up on the press and throws it on the release.</summary>
public class PlayerPunching : MonoBehaviour
{
    private int _damage = 10;
    private bool _windingUp;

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
        _windingUp = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PunchInputCanceled()
    {
        GameInputTrace.Count("PlayerPunching.PunchInputCanceled");
        _windingUp = false;
    }
}
