using System.Collections.Generic;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Reteinte un prefab en vert : matériaux, lumières, systèmes de particules
    /// (couleur de départ, couleur sur la durée de vie, selon la vitesse, traînées),
    /// traînées et lignes.
    ///
    /// Les textures ont plusieurs canaux (couleur, émission, réfléchi) qui ne sont
    /// pas en phase : multiplier la texture par une teinte ne suffit pas. Chaque
    /// matériau reteinté reçoit donc une texture neutre — la luminance de l'original,
    /// dont la couleur a été retirée —, une seule par texture d'origine. Les
    /// matériaux sans texture ne reçoivent rien de tel.
    /// </summary>
    internal static class Greenify
    {
        /// <summary>
        /// A hue of 0.33 on Unity's 0 to 1 HSV scale is about a third of the way round the circle,
        /// which is green.
        /// </summary>
        private const float GreenHue = 0.33f;

        private static readonly string[] ColorProps =
        {
            "_Color", "_EmissionColor", "_TintColor", "_BaseColor", "_MainColor", "_Emission"
        };

        private static readonly string[] TextureProps =
        {
            "_MainTex", "_EmissionMap", "_BaseMap", "_EmissiveTex"
        };

        // Texture originale → copie neutre (luminance seule, sans couleur), partagée
        // par les variantes ; `null` mémorise qu'elle n'a pas pu être produite.
        private static readonly Dictionary<Texture, Texture2D> Converted = new();

        /// <summary>
        /// Works on every renderer, light and effect, inactive children included. Each material is
        /// swapped for a new copy, so the source materials and any other prefab sharing them keep
        /// their colours. The counters only feed the log line.
        /// </summary>
        internal static void Apply(GameObject prefab, bool lightTint = false)
        {
            int materials = 0;
            int lights = 0;
            int effects = 0;

            foreach (var rend in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a copy of the array, so the edited array must be
                // assigned back below or nothing changes.
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // An empty slot stays empty and is not counted.
                    if (mats[i] == null) continue;
                    mats[i] = lightTint ? LightGreenMaterial(mats[i]) : GreenMaterial(mats[i]);
                    materials++;
                }
                rend.sharedMaterials = mats;
            }

            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = Shift(light.color);
                lights++;
            }

            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle modules are struct handles: assigning through the local variable writes
                // to the system itself.
                var main = ps.main;
                main.startColor = Shift(main.startColor);

                var cot = ps.colorOverLifetime;
                // Modules that are switched off are left untouched.
                if (cot.enabled) cot.color = Shift(cot.color);

                var cbs = ps.colorBySpeed;
                if (cbs.enabled) cbs.color = Shift(cbs.color);

                var trails = ps.trails;
                if (trails.enabled) trails.colorOverLifetime = Shift(trails.colorOverLifetime);

                effects++;
            }

            foreach (var trail in prefab.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.colorGradient = Shift(trail.colorGradient);
            }

            foreach (var line in prefab.GetComponentsInChildren<LineRenderer>(true))
            {
                line.colorGradient = Shift(line.colorGradient);
            }

            Plugin.Debug(prefab.name + " en vert : " + materials + " matériau(x), " + lights + " lumière(s), " + effects + " système(s) de particules");
        }

        // Teinte légère : la couleur de base n'est que voilée de vert, sans changer
        // de teinte — un métal gris saturerait en vert vif. Les autres canaux de
        // couleur sont décalés vers le vert.
        private static Material LightGreenMaterial(Material source)
        {
            // Only textures are cached. Each call makes a fresh material, even for a source
            // already seen.
            var m = new Material(source);
            m.name = source.name + "_lightgreen";

            foreach (var prop in ColorProps)
            {
                if (!m.HasProperty(prop)) continue;

                var c = m.GetColor(prop);
                if (prop == "_Color" || prop == "_BaseColor" || prop == "_MainColor")
                {
                    // Gray (0.5, 0.5, 0.5) comes out as (0.519, 0.69, 0.5): a green veil with the
                    // hue barely moved.
                    var tinted = Color.Lerp(c, new Color(0.55f, 1f, 0.5f, c.a), 0.38f);
                    tinted.a = c.a;
                    m.SetColor(prop, tinted);
                }
                else
                {
                    m.SetColor(prop, Shift(c));
                }
            }

            return m;
        }

        private static Material GreenMaterial(Material source)
        {
            var m = new Material(source);
            m.name = source.name + "_green";

            // Becomes true only if at least one texture was actually replaced by its neutral copy.
            bool textured = false;
            foreach (var prop in TextureProps)
            {
                if (!m.HasProperty(prop)) continue;

                var tex = m.GetTexture(prop);
                if (tex == null) continue;

                // If the conversion fails, the original texture stays on the material.
                var gray = Grayscale(tex);
                if (gray == null) continue;

                m.SetTexture(prop, gray);
                textured = true;
            }

            foreach (var prop in ColorProps)
            {
                if (!m.HasProperty(prop)) continue;

                var c = m.GetColor(prop);
                // Once the texture has lost its colour, the base colour has to supply the green.
                // ForceGreen turns even a white base colour green, where Shift would leave it
                // white.
                if (textured && (prop == "_Color" || prop == "_BaseColor" || prop == "_MainColor"))
                    m.SetColor(prop, ForceGreen(c));
                else
                    m.SetColor(prop, Shift(c));
            }

            return m;
        }

        // Luminance de la texture, sans couleur. Lut sur le GPU et relue en 32 bits :
        // des textures en RGBAHalf/RGBAFloat se liraient à zéro avec GetPixels32.
        // Les texels colorés sont assombris, sans que leur saturation soit remontée
        // (elle tiendrait lieu de couleur) : seuls les neutres ressortent plus clairs.
        private static Texture2D Grayscale(Texture source)
        {
            // A cached null is also a hit, so a texture that failed is not tried again.
            if (Converted.TryGetValue(source, out var cached)) return cached;

            Texture2D result = null;
            var previous = RenderTexture.active;
            RenderTexture rt = null;
            try
            {
                int width = source.width;
                int height = source.height;
                // A texture with no size returns before it is cached, so it is checked again on
                // the next call.
                if (width <= 0 || height <= 0) return null;

                // Blitting into a render target also reads textures that are not marked readable,
                // where GetPixels would throw.
                rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(source, rt);

                RenderTexture.active = rt;
                // The texture is created with mipmaps so that Apply below can rebuild them from
                // the converted pixels.
                result = new Texture2D(width, height, TextureFormat.RGBA32, true);
                result.name = source.name + "_gray";
                result.ReadPixels(new Rect(0, 0, width, height), 0, 0);

                var pixels = result.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    var px = pixels[i];
                    // Mélange de la luminance et de la clarté :
                    float luma = (0.299f * px.r + 0.587f * px.g + 0.114f * px.b) / 255f;
                    // Pure red (255, 0, 0) gives luma 0.299 and value 1, blended 0.6 towards value
                    // to 0.72, which is 183. White stays at 255.
                    float value = Mathf.Max(px.r, Mathf.Max(px.g, px.b)) / 255f;
                    byte v = (byte)Mathf.RoundToInt(Mathf.Clamp01(Mathf.Lerp(luma, value, 0.6f)) * 255f);
                    pixels[i] = new Color32(v, v, v, px.a);
                }
                result.SetPixels32(pixels);
                result.wrapMode = source.wrapMode;
                result.filterMode = source.filterMode;
                result.anisoLevel = source.anisoLevel;
                // Dropping the CPU copy frees memory; after this the pixels of the result cannot
                // be read back.
                result.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }
            catch (System.Exception e)
            {
                // The failure is cached as null below, and the material keeps its original
                // texture.
                Plugin.Log.LogWarning("Rune verte : texture " + source.name + " non convertie (" + e.Message + ")");
                result = null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }

            Converted[source] = result;
            return result;
        }

        internal static Color Shift(Color c)
        {
            Color.RGBToHSV(c, out _, out float s, out float v);
            if (s < 0.08f) return c; // gris ou blanc : les reflets et matifs restent neutres

            // Only the hue changes; saturation and brightness carry over. HSVToRGB returns opaque,
            // so the alpha is copied back.
            Color g = Color.HSVToRGB(GreenHue, s, v);
            g.a = c.a;
            return g;
        }

        private static Color ForceGreen(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // White (s 0, v 1) becomes HSV (0.33, 0.55, 1), and black becomes (0.33, 0.55, 0.85).
            Color g = Color.HSVToRGB(GreenHue, Mathf.Max(0.55f, s), Mathf.Max(0.85f, v));
            g.a = c.a;
            return g;
        }

        private static Gradient Shift(Gradient g)
        {
            // A null gradient passes through as null.
            if (g == null) return null;

            // colorKeys returns a copy, so the shifted keys only take effect through SetKeys. The
            // alpha keys are kept as they are.
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Shift(keys[i].color);

            var result = new Gradient { mode = g.mode };
            result.SetKeys(keys, g.alphaKeys);
            return result;
        }

        private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(g.colorMin), Shift(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Shift(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(g.gradientMin), Shift(g.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // The constructor gives Gradient mode, so the mode is set back to RandomColor.
                    return new ParticleSystem.MinMaxGradient(Shift(g.gradient))
                    {
                        mode = ParticleSystemGradientMode.RandomColor
                    };
                // Any other mode is returned unchanged.
                default:
                    return g;
            }
        }
    }
}
