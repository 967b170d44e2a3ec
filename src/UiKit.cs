/*
 * Builds the plugin's uGUI elements in code. NewRect anchors each element at its parent's top-left
 * corner, and NewImage, NewText and NewButton build on it. A button is an outlined image carrying
 * a Button component and a stretched label child. SetSelected switches a button between the plain
 * and the selected fill. The lookups for the game's bold font, slot sprite and click sound scan
 * loaded objects and give null or nothing when none is found. TintSprite copies a sprite's pixels
 * through a temporary render texture into a new, tinted sprite.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EasyRoofing
{
    /// <summary>
    /// Briques d'interface à l'allure du jeu : couleurs, panneaux, textes, boutons et icônes
    /// teintées. Les positions se comptent depuis le coin haut gauche du parent, x vers la droite
    /// et y vers le bas.
    /// </summary>
    internal static class UiKit
    {
        internal static readonly Color Gold = new Color(0.95f, 0.72f, 0.33f, 1f);
        internal static readonly Color GoldDim = new Color(0.62f, 0.48f, 0.27f, 1f);
        internal static readonly Color TextColor = new Color(0.93f, 0.89f, 0.8f, 1f);
        internal static readonly Color TextDim = new Color(0.66f, 0.62f, 0.55f, 1f);
        internal static readonly Color SlotTint = new Color(0.85f, 0.8f, 0.72f, 1f);
        internal static readonly Color DarkFill = new Color(0.1f, 0.08f, 0.06f, 0.9f);

        /// <summary>
        /// Only SelectedFill has green above red, which is what tells a chosen button from one in
        /// ButtonFill.
        /// </summary>
        private static readonly Color PanelFill = new Color(0.12f, 0.09f, 0.06f, 0.96f);
        private static readonly Color ButtonFill = new Color(0.24f, 0.18f, 0.11f, 0.95f);
        private static readonly Color SelectedFill = new Color(0.36f, 0.5f, 0.22f, 0.95f);

        /// <summary>
        /// The first loaded TextMeshPro font whose name says bold, as the game's titles use; null
        /// keeps TextMeshPro's default font.
        /// </summary>
        internal static TMP_FontAsset TitleFont
        {
            // Scans every loaded font on each get, with no caching. The name check ignores case,
            // so "Bold" and "SemiBold" both match, and the first font Unity returns wins.
            get
            {
                foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (font != null && font.name.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return font;
                    }
                }
                return null;
            }
        }

        internal static RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Anchored and pivoted at the top-left corner, so pos.y counts downwards.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            // y is negated to count downwards: pos (10, 20) becomes anchoredPosition (10, -20), 20
            // units below the parent's top.
            rect.anchoredPosition = new Vector2(pos.x, -pos.y);
            rect.sizeDelta = size;
            return rect;
        }

        internal static Image NewImage(string name, Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            Image image = NewRect(name, parent, pos, size).gameObject.AddComponent<Image>();
            image.color = color;
            // Plain images do not catch clicks; NewButton and StylePanel turn raycasting back on
            // where clicks are wanted.
            image.raycastTarget = false;
            return image;
        }

        internal static TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, Vector2 size, string text,
            float fontSize, Color color, TextAlignmentOptions alignment, bool wrap = false, TMP_FontAsset font = null)
        {
            TextMeshProUGUI label = NewRect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                label.font = font;
            }
            label.text = text;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = alignment;
            label.richText = true;
            // Without wrap the text stays on one line and may run past the rect.
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            return label;
        }

        internal static Button NewButton(string name, Transform parent, Vector2 pos, Vector2 size, string label, float fontSize)
        {
            Image back = NewImage(name, parent, pos, size, ButtonFill);
            // The button's back image must receive raycasts for the Button on the same object to
            // get clicks.
            back.raycastTarget = true;
            Outline outline = back.gameObject.AddComponent<Outline>();
            outline.effectColor = GoldDim;
            // Outline draws copies at plus and minus this distance on both axes, so this is a
            // 1-unit border all round.
            outline.effectDistance = new Vector2(1f, -1f);
            Button button = back.gameObject.AddComponent<Button>();

            TextMeshProUGUI text = NewText("Label", back.transform, Vector2.zero, size, label, fontSize, TextColor,
                TextAlignmentOptions.Center);
            // The label fills the button, inset 4 units left and right and 2 top and bottom,
            // overriding the size given to NewText.
            Stretch(text.rectTransform, 4f, 2f, 4f, 2f);
            return button;
        }

        internal static void StylePanel(Image image)
        {
            image.color = PanelFill;
            image.raycastTarget = true;
            Outline outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = GoldDim;
            outline.effectDistance = new Vector2(2f, -2f);
        }

        internal static void Stretch(RectTransform rect, float left, float top, float right, float bottom)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Offsets inset from the parent's edges: Stretch(rect, 4, 2, 4, 2) in a 100×30 parent
            // gives a 92×26 rect.
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// The chosen card gets a green fill and a gold border.
        /// </summary>
        internal static void SetSelected(Button button, bool selected)
        {
            Image image = button.GetComponent<Image>();
            // A button missing its Image or Outline just skips that part.
            if (image != null)
            {
                image.color = selected ? SelectedFill : ButtonFill;
            }
            Outline outline = button.GetComponent<Outline>();
            if (outline != null)
            {
                outline.effectColor = selected ? Gold : GoldDim;
            }
        }

        /// <summary>
        /// The inventory's slot sprite: the first image under the game's inventory whose sprite
        /// name says slot.
        /// </summary>
        internal static void GetSlotStyle(out Sprite sprite, out Image.Type type)
        {
            sprite = null;
            type = Image.Type.Simple;
            // Before the inventory GUI exists, the caller gets a null sprite and the Simple type.
            if (InventoryGui.instance == null)
            {
                return;
            }
            // Inactive children are searched too, so the sprite is found while the inventory is
            // closed; the first match in hierarchy order wins.
            foreach (Image image in InventoryGui.instance.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite != null && image.sprite.name.IndexOf("slot", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sprite = image.sprite;
                    type = image.type;
                    return;
                }
            }
        }

        /// <summary>
        /// Plays the game's button click, when the scene has it.
        /// </summary>
        internal static void PlayClick()
        {
            GameObject sfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_click") : null;
            if (sfx == null)
            {
                return;
            }
            Vector3 at = GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
            // The sound plays at the camera, or at the world origin with no camera, and its object
            // is destroyed after 2 seconds.
            Object.Destroy(Object.Instantiate(sfx, at, Quaternion.identity), 2f);
        }

        /// <summary>
        /// A new sprite whose pixels move towards pixel × color by strength (0 keeps the pixel).
        /// The texture is read through a render texture, so unreadable textures work too; the
        /// source stays as it is. On failure the source sprite is returned.
        /// </summary>
        internal static Sprite TintSprite(Sprite sprite, Color color, float strength)
        {
            if (sprite == null || sprite.texture == null)
            {
                return sprite;
            }

            Texture2D source = sprite.texture;
            Rect area = sprite.rect;
            // The active render texture is saved and then restored in finally, so the caller's
            // target is unchanged even on failure.
            RenderTexture previous = RenderTexture.active;
            RenderTexture rt = null;
            try
            {
                // The whole texture is blitted, because the sprite may be one part of an atlas;
                // the GPU copy makes textures readable that are not marked readable.
                rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;

                int width = Mathf.RoundToInt(area.width);
                int height = Mathf.RoundToInt(area.height);
                Texture2D tinted = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tinted.name = source.name + "_tinted";
                // Reading only sprite.rect from the active render texture cuts the sprite out of
                // its sheet into the new texture's corner.
                tinted.ReadPixels(area, 0, 0);

                Color32[] pixels = tinted.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    // Each channel is multiplied and alpha is kept. For pixel (0.8, 0.6, 0.4),
                    // color (1, 0.5, 0.5) and strength 0.5, the target is (0.8, 0.3, 0.2) and the
                    // result is (0.8, 0.45, 0.3). Color.Lerp clamps strength to 0..1.
                    Color target = new Color(Mathf.Clamp01(c.r * color.r), Mathf.Clamp01(c.g * color.g), Mathf.Clamp01(c.b * color.b), c.a);
                    pixels[i] = Color.Lerp(c, target, strength);
                }
                tinted.SetPixels32(pixels);
                tinted.Apply();

                // Turns the pixel pivot into a fraction: (16, 16) in a 32×32 sprite gives (0.5,
                // 0.5), so the tinted sprite keeps its anchor point.
                Vector2 pivot = new Vector2(sprite.pivot.x / area.width, sprite.pivot.y / area.height);
                // The same pixels per unit keeps the sprite's world and UI size.
                Sprite result = Sprite.Create(tinted, new Rect(0f, 0f, width, height), pivot, sprite.pixelsPerUnit);
                result.name = sprite.name + "_tinted";
                return result;
            }
            catch (Exception e)
            {
                // Any failure only logs a warning, and the untinted source is used.
                Plugin.Log.LogWarning("Icône " + sprite.name + " non teintée (" + e.Message + ")");
                return sprite;
            }
            finally
            {
                RenderTexture.active = previous;
                if (rt != null)
                {
                    RenderTexture.ReleaseTemporary(rt);
                }
            }
        }
    }
}
