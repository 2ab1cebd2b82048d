// A plain stand-in for the game's fishing rod input, written from the plug-in's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The rod's input handlers: each counts its call.</summary>
public class FishingRod : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrimaryInput()
    {
        GameInputTrace.Count("FishingRod.PrimaryInput");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrimaryInputCancel()
    {
        GameInputTrace.Count("FishingRod.PrimaryInputCancel");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SecondaryInput()
    {
        GameInputTrace.Count("FishingRod.SecondaryInput");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SecondaryInputCanceled()
    {
        GameInputTrace.Count("FishingRod.SecondaryInputCanceled");
    }
}
