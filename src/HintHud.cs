using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EasyRoofing;

/// <summary>
/// Cartouche des indices : toutes les actions possibles pour l'outil tenu, avec les ressources
/// nécessaires et les touches. Positionné au-dessus de la colonne des barres de vie/endurance/éitr
/// pour ne pas en changer la géométrie.
/// </summary>
internal static class HintHud
{
    /// <summary>Hauteur de secours, validée sur la capture du vrai HUD.</summary>
    private const float DefaultY = 190f;
    /// <summary>Marge laissée au-dessus de la barre la plus haute.</summary>
    private const float Margin = 14f;

    /// <summary>Taille de l'écran au dernier calage : la position est recalée quand elle change.</summary>
    private static int _screenW, _screenH;

    /// <summary>
    /// Dark brown at 84% opacity, so the game world stays faintly visible behind the panel.
    /// </summary>
    private static readonly Color Back = new(0.07f, 0.05f, 0.035f, 0.84f);
    private static readonly Color Border = new(
        UiKit.GoldDim.r, UiKit.GoldDim.g, UiKit.GoldDim.b, 0.7f);
    private static readonly Color BadgeBack = new(0.24f, 0.17f, 0.09f, 0.95f);
    private static readonly Color Green = new(0.61f, 0.88f, 0.48f, 1f);

    private static RectTransform? _root;

    /// <summary>Dernière version affichée : on ne reconstruit rien si rien n'a changé.</summary>
    private static int _version = int.MinValue;
    /// <summary>Structure des enfants : 0 force une reconstruction complète.</summary>
    private static int _structure;

    private static TextMeshProUGUI? _info;
    private static readonly List<TextMeshProUGUI> CostTexts = new();

    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// build is only invoked when version differs from the last one filled, so a model is built at
    /// most once per version. Visibility and placement are still checked on every call.
    /// </summary>
    internal static void Show(int version, System.Func<HintModel> build)
    {
        var hud = Hud.instance;
        // Missing HUD or disabled hints hide an existing panel instead of destroying it, so it
        // comes back without being rebuilt.
        if (hud == null || hud.m_rootObject == null || !Plugin.ShowHints.Value)
        {
            Hide();
            return;
        }

        if (_root == null)
            BuildRoot(hud);

        // BuildRoot resets the stored size to 0, so the first Show after a build always places the
        // panel.
        if (Screen.width != _screenW || Screen.height != _screenH)
        {
            _screenW = Screen.width;
            _screenH = Screen.height;
            PlaceAboveBars(hud);
        }

        // The panel follows the game HUD's visibility on every call, even when the content is
        // unchanged.
        var hudVisible = hud.m_rootObject.activeInHierarchy;
        if (_root!.gameObject.activeSelf != hudVisible)
            _root.gameObject.SetActive(hudVisible);

        if (version == _version)
            return;
        _version = version;
        Fill(build());
    }

    internal static void Hide()
    {
        if (_root != null && _root.gameObject.activeSelf)
            _root.gameObject.SetActive(false);
    }

    // ---------- placement : au-dessus des barres, donc hors du trafic des touches 1-8 ----------

    /// <summary>
    /// Place le bord bas du cartouche juste au-dessus de la barre la plus haute de la colonne
    /// (endurance seule, ou endurance + éitr), replacées dans l'espace du parent.
    /// </summary>
    private static void PlaceAboveBars(Hud hud)
    {
        // Bar positions are compared in the parent's local space, so without a RectTransform
        // parent the default height is kept.
        if (_root!.parent is not RectTransform parent)
            return;

        // -1 means no bar was accepted. Example: a bar top 200 units above the parent's bottom
        // gives y = 200 + 14 = 214.
        var top = -1f;
        Bar(parent, hud.m_staminaBar2Root, ref top);
        Bar(parent, hud.m_eitrBarRoot, ref top);

        var y = top > 0f ? top + Margin : DefaultY;
        // Sub-pixel differences are ignored so the position, and with it the layout, is not
        // dirtied for nothing.
        if (Mathf.Abs(_root.anchoredPosition.y - y) > 0.5f)
            _root.anchoredPosition = new Vector2(0f, y);
    }

    private static void Bar(RectTransform parent, RectTransform? bar, ref float top)
    {
        if (bar == null)
            return;

        // Corners is a shared buffer, so no array is allocated on each call.
        bar.GetWorldCorners(Corners);
        var hi = float.MinValue;
        var left = float.MaxValue;
        var right = float.MinValue;
        for (var i = 0; i < 4; i++)
        {
            // World corners are converted to the parent's space, so the tests below hold whatever
            // the canvas scale.
            var p = parent.InverseTransformPoint(Corners[i]);
            hi = Mathf.Max(hi, p.y);
            left = Mathf.Min(left, p.x);
            right = Mathf.Max(right, p.x);
        }

        // Une barre qui dépasse l'axe du parent vers le haut ou nettement décalée d'un côté n'est
        // pas dans la colonne (par exemple celle des PNJ en haut à droite).
        var r = parent.rect;
        var center = (left + right) * 0.5f - r.center.x;
        // Example: in a parent 1920 wide, a bar whose centre is more than 576 from the parent's
        // centre is ignored.
        if (hi > r.center.y || Mathf.Abs(center) > r.width * 0.3f)
            return;

        // Measured from the parent's bottom edge, which matches the root's bottom anchor and
        // pivot.
        top = Mathf.Max(top, hi - r.yMin);
    }

    // ---------- construction ----------

    private static void BuildRoot(Hud hud)
    {
        var go = new GameObject("EasyRoofingHints", typeof(RectTransform), typeof(Image));
        _root = go.GetComponent<RectTransform>();
        _root.SetParent(hud.m_rootObject.transform, false);
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0f);
        _root.pivot = new Vector2(0.5f, 0f);            // ancré PAR LE BAS : il grandit vers le haut
        _root.anchoredPosition = new Vector2(0f, DefaultY);
        _screenW = _screenH = 0;

        var image = go.GetComponent<Image>();
        image.color = Back;
        // No raycast target, so the panel never catches clicks meant for the game.
        image.raycastTarget = false;

        var outline = go.AddComponent<Outline>();
        outline.effectColor = Border;
        outline.effectDistance = new Vector2(1.5f, -1.5f);

        var layout = go.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(18, 18, 10, 10);
        layout.spacing = 7f;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        // Rows stretch to the panel width, and the fitter sizes the panel to its widest row.
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var fitter = go.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        _version = int.MinValue;
        _structure = 0;
    }

    /// <summary>Signature de la structure : tant qu'elle ne change pas, on ne fait que mettre à jour.</summary>
    private static int Structure(HintModel model)
    {
        // Overflow is expected and harmless here, since the value only serves as a signature.
        unchecked
        {
            var h = model.Icon != null ? model.Icon.GetInstanceID() : 0;
            h = h * 31 + (model.Title ?? string.Empty).GetHashCode();
            h = h * 31 + (model.Footer ?? string.Empty).GetHashCode();
            // Only whether Info is present counts. Its text changes are applied in place without a
            // rebuild.
            h = h * 31 + (string.IsNullOrEmpty(model.Info) ? 0 : 1);
            foreach (var cost in model.Costs)
                h = h * 31 + (cost.Key != null ? cost.Key.GetInstanceID() : 7);
            foreach (var key in model.Keys)
                h = h * 31 + key.Key.GetHashCode() * 7 + key.Value.GetHashCode();
            return h;
        }
    }

    private static void Fill(HintModel model)
    {
        var structure = Structure(model);
        if (structure == _structure && _root!.childCount > 0)
        {
            // Seuls les montants bougent : on met les textes à jour sans reconstruire.
            if (_info != null)
                _info.text = model.Info ?? string.Empty;
            // CostTexts was filled in the same order as model.Costs, so the indices match. The
            // loop is bounded by both counts.
            for (var i = 0; i < CostTexts.Count && i < model.Costs.Count; i++)
                CostTexts[i].text = model.Costs[i].Value;
            LayoutRebuilder.MarkLayoutForRebuild(_root!);
            return;
        }

        _structure = structure;
        _info = null;
        CostTexts.Clear();

        // DestroyImmediate takes the old rows out at once. With a deferred destroy they would
        // still be counted in the layout rebuilt at the end.
        for (var i = _root!.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(_root.GetChild(i).gameObject);

        // Ligne du haut : icône, titre, action en cours, puis les ressources.
        var top = Row("Top", _root, 10f);
        if (model.Icon != null)
            Icon(top, model.Icon, 30f);
        if (!string.IsNullOrEmpty(model.Title))
            Text(top, model.Title!, 19f, UiKit.Gold, true);
        if (!string.IsNullOrEmpty(model.Info))
            _info = Text(top, model.Info!, 16f, Green, false);

        if (model.Costs.Count > 0)
        {
            Text(top, "|", 16f, UiKit.GoldDim, false);
            foreach (var (icon, text) in model.Costs)
            {
                var line = Row("Cost", top, 3f);
                if (icon != null)
                    Icon(line, icon, 24f);
                CostTexts.Add(Text(line, text, 16f, UiKit.TextColor, false));
            }
        }

        // Filet discret qui sépare la ligne du haut des touches, jamais un deuxième encadré.
        if (model.Keys.Count > 0)
        {
            var rule = new GameObject("Separator", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            rule.rectTransform.SetParent(_root, false);
            rule.color = new Color(UiKit.GoldDim.r, UiKit.GoldDim.g, UiKit.GoldDim.b, 0.45f);
            rule.raycastTarget = false;
            var ruleLayout = rule.gameObject.AddComponent<LayoutElement>();
            ruleLayout.preferredHeight = 1f;
            ruleLayout.minHeight = 1f;
        }

        if (model.Keys.Count > 0)
        {
            var keys = Row("Keys", _root, 18f);
            foreach (var (key, action) in model.Keys)
                KeyChip(keys, key, action);
        }

        if (!string.IsNullOrEmpty(model.Footer))
            Text(Row("Footer", _root, 0f), model.Footer!, 13f, UiKit.TextDim, false);

        // Reconstruction immédiate : partir d'un layout à demi reconstruit faisait basculer
        // le cartouche d'un côté à l'autre entre deux frames.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_root!);
    }

    private static RectTransform Row(string name, Transform parent, float spacing)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        var layout = go.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        // Items keep their preferred width and the row centres them.
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        return rect;
    }

    private static void Icon(Transform parent, Sprite sprite, float size)
    {
        var image = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        image.rectTransform.SetParent(parent, false);
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;

        var layout = image.gameObject.AddComponent<LayoutElement>();
        layout.preferredWidth = layout.minWidth = size;
        layout.preferredHeight = layout.minHeight = size;
    }

    private static TextMeshProUGUI Text(Transform parent, string content, float size, Color color, bool title)
    {
        var text = UiKit.NewText("Text", parent, Vector2.zero, new Vector2(10, 10), content, size, color,
            TextAlignmentOptions.Midline);
        // The initial 10×10 rect is replaced by the parent layout, which drives both width and
        // height.
        text.overflowMode = TextOverflowModes.Overflow;
        // Le contour sombre garde le texte lisible sur les parchemins clairs du HUD.
        text.outlineWidth = 0.15f;
        text.outlineColor = new Color32(20, 12, 5, 255);
        if (title)
            text.fontStyle = FontStyles.Bold;
        return text;
    }

    private static void KeyChip(Transform parent, string key, string action)
    {
        var chip = Row("Chip", parent, 7f);

        var badge = new GameObject("Badge", typeof(RectTransform), typeof(Image));
        var badgeRect = badge.GetComponent<RectTransform>();
        badgeRect.SetParent(chip, false);
        var image = badge.GetComponent<Image>();
        image.color = BadgeBack;
        image.raycastTarget = false;
        var outline = badge.AddComponent<Outline>();
        outline.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.55f);
        outline.effectDistance = new Vector2(1f, -1f);

        var inner = badge.AddComponent<HorizontalLayoutGroup>();
        inner.padding = new RectOffset(8, 8, 2, 3);
        inner.childAlignment = TextAnchor.MiddleCenter;
        inner.childControlWidth = true;
        inner.childControlHeight = true;
        inner.childForceExpandWidth = false;
        inner.childForceExpandHeight = false;

        var keyText = Text(badgeRect, key, 14f, UiKit.Gold, true);
        // The badge already has its own dark fill, so the outline set by Text is cleared for the
        // key label.
        keyText.outlineWidth = 0f;
        Text(chip, action, 15f, UiKit.TextColor, false);
    }
}
