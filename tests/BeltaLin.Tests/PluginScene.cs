using BeltaLin.Example;
using UnityEngine;

namespace BeltaLin.Tests
{
    /// <summary>The example's scene with the plug-in loaded and its mode on, the sound record cleared.</summary>
    internal static class PluginScene
    {
        internal static FisterController Controller => FisterPlugin.Instance.Controller;

        internal static ExampleScene Start()
        {
            ExampleScene scene = ExampleScene.Build();
            scene.Play("idle:10");
            AudioSource.Started.Clear();
            return scene;
        }
    }
}
