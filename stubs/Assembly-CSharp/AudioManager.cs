// A plain stand-in for the game's audio manager, written from the plug-in's callers.
using UnityEngine;
using UnityEngine.Audio;

/// <summary>The game's one audio manager; it owns the mixer group sound effects play through.</summary>
public class AudioManager : MonoBehaviour
{
    private static AudioManager _instance;
    private AudioMixerGroup _fxGroup;

    private void Awake()
    {
        _instance = this;
        _fxGroup = new AudioMixerGroup { name = "FX" };
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }
}
