// A plain stand-in for the game's fishing rod input, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The rod: the primary input winds a cast up and its release casts; the secondary input reels while held.</summary>
public class FishingRod : MonoBehaviour
{
    private bool _windingUp;
    private bool _cast;
    private bool _reeling;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrimaryInput()
    {
        GameInputTrace.Count("FishingRod.PrimaryInput");
        _windingUp = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrimaryInputCancel()
    {
        GameInputTrace.Count("FishingRod.PrimaryInputCancel");
        if (_windingUp) _cast = true;
        _windingUp = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SecondaryInput()
    {
        GameInputTrace.Count("FishingRod.SecondaryInput");
        _reeling = _cast;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SecondaryInputCanceled()
    {
        GameInputTrace.Count("FishingRod.SecondaryInputCanceled");
        _reeling = false;
    }
}
