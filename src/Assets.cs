/*
 * Loads PNG textures from the plugin's asset folder and builds unlit materials around them.
 * Textures are cached by name, and the chosen shader is cached for the session. Tex and White
 * produce textures. Material picks the first available shader from a fixed preference list and
 * fills whichever texture, colour and cull properties that shader exposes. SetSurface switches a
 * material between opaque and alpha-blended settings. Every created texture and material is marked
 * DontDestroyOnLoad so it survives scene changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BeltaLin
{
    internal static class Assets
    {
        internal static string Dir => Path.Combine(FisterPlugin.PluginDir, "assets");

        private static readonly Dictionary<string, Texture2D> Textures =
            new Dictionary<string, Texture2D>();

        internal static Texture2D Tex(string name)
        {
            // The cached != null test uses Unity's destroyed-object check, so a texture destroyed
            // elsewhere is loaded again instead of being returned.
            if (Textures.TryGetValue(name, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            string path = Path.Combine(Dir, "tex", name + ".png");
            // Mipmaps are requested here; the 2x2 size is only a placeholder that LoadImage
            // replaces with the PNG's real dimensions.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (File.Exists(path))
            {
                ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
            }
            else
            {
                // A missing file still leaves a cached texture under this name, so the error is
                // logged once and later calls get the same placeholder.
                FisterPlugin.Log.LogError("Missing texture: " + path);
            }

            texture.name = "fister_" + name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            UnityEngine.Object.DontDestroyOnLoad(texture);
            Textures[name] = texture;
            return texture;
        }

        internal static Texture2D White
        {
            get
            {
                if (_white != null)
                {
                    return _white;
                }

                // Built once on first access and reused after that; a uniform colour needs no
                // mipmaps.
                _white = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                _white.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
                _white.Apply();
                UnityEngine.Object.DontDestroyOnLoad(_white);
                return _white;
            }
        }

        private static Texture2D _white;

        private static Shader _unlit;

        internal static Material Material(Texture2D texture, int cull, bool transparent)
        {
            Material material = Material(texture, cull);
            SetSurface(material, transparent);
            return material;
        }

        /// <summary>
        /// Throws when no shader from the Unlit list can be found, so callers never get a material
        /// without a shader. Each property is set only if the shader has it, because the candidate
        /// shaders name their texture and colour slots differently. This overload always leaves the
        /// material opaque.
        /// </summary>
        internal static Material Material(Texture2D texture, int cull)
        {
            Shader shader = Unlit;
            if (shader == null)
            {
                throw new InvalidOperationException("No supported unlit shader is available in the game.");
            }

            var material = new Material(shader) { name = "fister_" + texture.name };
            if (material.HasProperty("_BaseMap")) { material.SetTexture("_BaseMap", texture); }
            if (material.HasProperty("_MainTex")) { material.SetTexture("_MainTex", texture); }
            if (material.HasProperty("_BaseColor")) { material.SetColor("_BaseColor", Color.white); }
            if (material.HasProperty("_Color")) { material.SetColor("_Color", Color.white); }
            if (material.HasProperty("_Cull")) { material.SetFloat("_Cull", cull); }
            SetSurface(material, false);
            UnityEngine.Object.DontDestroyOnLoad(material);
            return material;
        }

        private static void SetSurface(Material material, bool transparent)
        {
            if (material.HasProperty("_Surface")) { material.SetFloat("_Surface", transparent ? 1f : 0f); }
            if (material.HasProperty("_ZWrite")) { material.SetFloat("_ZWrite", 1f); }
            // Blend factors use Unity's BlendMode numbering: 5 and 10 are SrcAlpha and
            // OneMinusSrcAlpha for alpha blending, while 1 and 0 are One and Zero for a plain
            // overwrite.
            if (material.HasProperty("_SrcBlend")) { material.SetFloat("_SrcBlend", transparent ? 5f : 1f); }
            if (material.HasProperty("_DstBlend")) { material.SetFloat("_DstBlend", transparent ? 10f : 0f); }
            // Queue 3000 draws transparent surfaces after the opaque geometry in queue 2000.
            if (transparent)
            {
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.renderQueue = 3000;
            }
            else
            {
                material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.DisableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.renderQueue = 2000;
            }
        }

        private static Shader Unlit
        {
            get
            {
                if (_unlit != null) { return _unlit; }

                // Names are tried in order of preference. For each name, the shaders already
                // loaded are searched first, then Shader.Find. If no name matches, _unlit stays
                // null and the next access searches again.
                string[] wanted =
                {
                    "Universal Render Pipeline/Particles/Unlit", "Particles/Standard Unlit",
                    "Universal Render Pipeline/Unlit", "Unlit/Texture", "Sprites/Default"
                };
                Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                foreach (string name in wanted)
                {
                    _unlit = all.FirstOrDefault(s => s != null && s.name == name);
                    if (_unlit == null) { _unlit = Shader.Find(name); }
                    if (_unlit != null)
                    {
                        FisterPlugin.Log.LogInfo("BeltaLin body shader: " + _unlit.name);
                        break;
                    }
                }
                return _unlit;
            }
        }
    }
}
