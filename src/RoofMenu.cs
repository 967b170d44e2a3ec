/*
 * Builds and runs a roof picker window on the inventory's root canvas, with two views: a grid of
 * cards for the roof families and a five-step guide. Open builds the window lazily from
 * RoofFamilies.All and rebuilds it when the family count changes. On the first open, tracked by a
 * config flag, it shows the guide; after that it shows the grid. Clicking a card passes that
 * family to RooferController.SetTarget and closes the window. Tick closes the window when the game
 * state no longer allows it, and ClosedThisFrame tells callers that a close happened in the
 * current frame.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EasyRoofing
{
    internal static class RoofMenu
    {
        /// <summary>
        /// Drops every reference to the built window so the next Open builds a new one. The old
        /// GameObject is not destroyed here. Clearing Cards keeps Refresh away from buttons that
        /// belong to the old window.
        /// </summary>
        internal static void OnInventoryAwake()
        {
            _window = null;
            IsOpen = false;
            _familyCount = -1;
            Cards.Clear();
        }

        internal static void Open()
        {
            // Refuses to open before the inventory exists or while it is visible. The window is
            // parented under the inventory's canvas, and Tick would close it straight away while
            // the inventory is shown.
            if (InventoryGui.instance == null || InventoryGui.IsVisible())
            {
                return;
            }

            List<RoofFamily> families = RoofFamilies.All;
            // Only the count is compared, so a family list with the same length keeps the cards
            // that were built earlier.
            if (_window != null && _familyCount != families.Count)
            {
                Object.Destroy(_window);
                _window = null;
            }

            if (_window == null)
            {
                // If Build throws partway through, the partly built window is destroyed and the
                // menu stays closed. The next Open tries again.
                try
                {
                    Build(families);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("Construction du menu impossible : " + ex);
                    if (_window != null)
                    {
                        Object.Destroy(_window);
                    }

                    _window = null;
                    return;
                }
            }

            _window.SetActive(true);
            // Moving the window to last sibling draws it above the other children of the root
            // canvas.
            _window.transform.SetAsLastSibling();
            IsOpen = true;

            // The flag is saved before the guide is shown, so closing the guide at once still
            // counts as having seen it.
            bool showGuide = !Plugin.GuideSeen.Value;
            if (showGuide)
            {
                Plugin.GuideSeen.Value = true;
            }

            ShowView(showGuide);
        }

        internal static void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            // Clears the UI selection so a hidden button does not keep focus.
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }

            if (_window != null)
            {
                _window.SetActive(false);
            }

            // Records the closing frame so that ClosedThisFrame returns true until the next frame.
            _closedFrame = Time.frameCount;
        }

        internal static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Closes the window when there is no local player, the player is dead, roofing mode is
            // off, or the inventory, main menu, map or store screen is open.
            if (player == null || player.IsDead() || !RooferController.Active || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible())
            {
                Close();
            }
        }

        /// <summary>
        /// Toggles the two views and sets the window height to the one computed for that view
        /// before scaling. Card highlights are refreshed only for the roofs view.
        /// </summary>
        private static void ShowView(bool guide)
        {
            _roofsView.gameObject.SetActive(!guide);
            _guideView.gameObject.SetActive(guide);
            _windowRect.sizeDelta = new Vector2(W, guide ? _guideHeight : _roofsHeight);
            FitToScreen();
            if (!guide)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Clamps the configured scale to 0.5–2, then shrinks it so the window fits in 96% of the
        /// parent's width and 94% of its height. For example, with scale 1.5, a 1280×480 parent and
        /// height 340, the result is min(1.5, 1228.8/680 = 1.807, 451.2/340 = 1.327) = 1.327. A
        /// parent with zero size skips the fit.
        /// </summary>
        private static void FitToScreen()
        {
            RectTransform parent = _windowRect.parent as RectTransform;
            float scale = Mathf.Clamp(Plugin.WindowScale.Value, 0.5f, 2f);
            float height = _windowRect.sizeDelta.y;
            if (parent != null && parent.rect.width > 0f && parent.rect.height > 0f)
            {
                scale = Mathf.Min(scale, parent.rect.width * 0.96f / W, parent.rect.height * 0.94f / height);
            }

            _windowRect.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Parents the window under the inventory's root canvas, or under the inventory itself when
        /// there is no canvas. It is centred 20 units above the middle and starts inactive. The
        /// stored family count is what Open compares against later.
        /// </summary>
        private static void Build(List<RoofFamily> families)
        {
            Cards.Clear();
            _familyCount = families.Count;

            InventoryGui inventory = InventoryGui.instance;
            Canvas host = inventory.GetComponentInParent<Canvas>();
            Transform root = host != null ? host.rootCanvas.transform : inventory.transform;

            _window = new GameObject("EasyRoofingMenu", typeof(RectTransform), typeof(Image));
            _window.SetActive(false);
            _windowRect = _window.GetComponent<RectTransform>();
            _windowRect.SetParent(root, false);
            _windowRect.anchorMin = _windowRect.anchorMax = _windowRect.pivot = new Vector2(0.5f, 0.5f);
            _windowRect.anchoredPosition = new Vector2(0f, 20f);
            UiKit.StylePanel(_window.GetComponent<Image>());

            // ignoreParentGroups makes the window ignore alpha, interactable and raycast settings
            // from any CanvasGroup above it in the inventory hierarchy.
            CanvasGroup group = _window.AddComponent<CanvasGroup>();
            group.ignoreParentGroups = true;
            group.alpha = 1f;
            group.interactable = true;
            group.blocksRaycasts = true;

            _roofsView = View("Roofs");
            _guideView = View("Guide");
            // Both views are built once here and ShowView only toggles them. Each builder also
            // sets the view height that ShowView applies.
            BuildRoofs(_roofsView, families);
            BuildGuide(_guideView, families);
        }

        private static RectTransform View(string name)
        {
            RectTransform view = UiKit.NewRect(name, _window.transform, Vector2.zero, new Vector2(W, 100f));
            UiKit.Stretch(view, 0f, 0f, 0f, 0f);
            return view;
        }

        private static void Header(RectTransform view, string title, string subtitle)
        {
            UiKit.NewText("Title", view, new Vector2(82f, Gap), new Vector2(516f, 38f), title, 30f, UiKit.Gold, TextAlignmentOptions.Center, false, UiKit.TitleFont);
            UiKit.NewText("Subtitle", view, new Vector2(82f, 52f), new Vector2(516f, 26f), subtitle, 18f, UiKit.TextColor, TextAlignmentOptions.Center, false);
            UiKit.NewImage("Separator", view, new Vector2(82f, HeaderH - 8f), new Vector2(516f, 2f), new Color(UiKit.GoldDim.r, UiKit.GoldDim.g, UiKit.GoldDim.b, 0.6f));

            // The close button sits at the right edge, at x = 680 − 22 − 40 = 618, on the same
            // line as the title.
            Button close = UiKit.NewButton("Close", view, new Vector2(W - Pad - 40f, Gap), new Vector2(40f, 34f), "X", 18f);
            close.onClick.AddListener(delegate { UiKit.PlayClick(); Close(); });
        }

        private static void BuildRoofs(RectTransform view, List<RoofFamily> families)
        {
            // Cards go two per row. With 5 families, rows = ceil(2.5) = 3, so the height is 92 +
            // 3·84 + 2·14 + 44 + 22 = 438. With no families, one row is still kept for the empty
            // message: 92 + 84 + 44 + 22 = 242.
            int rows = Mathf.Max(1, Mathf.CeilToInt(families.Count / 2f));
            _roofsHeight = HeaderH + rows * CardH + (rows - 1) * Gap + FooterH + Pad;

            Header(view, Lang.Get("menu_title"), Lang.Get("menu_subtitle"));

            Button guide = UiKit.NewButton("Help", view, new Vector2(Pad, Gap), new Vector2(86f, 34f), "? " + Lang.Get("guide_button"), 16f);
            guide.onClick.AddListener(delegate { UiKit.PlayClick(); ShowView(true); });

            if (families.Count == 0)
            {
                UiKit.NewText("Empty", view, new Vector2(Pad, HeaderH), new Vector2(W - Pad * 2f, CardH), Lang.Get("menu_empty"), 18f, UiKit.TextDim, TextAlignmentOptions.Center, true);
            }

            float gridWidth = CardW * 2f + Gap;
            float left = (W - gridWidth) / 2f;
            for (int i = 0; i < families.Count; i++)
            {
                RoofFamily family = families[i];
                int col = i % 2;
                int row = i / 2;
                // A lone card in the last row is centred at (680 - 304) / 2 = 188. Otherwise the
                // columns sit at 29 and 29 + 318 = 347.
                float x = i == families.Count - 1 && col == 0 ? (W - CardW) / 2f : left + col * (CardW + Gap);
                Vector2 pos = new Vector2(x, HeaderH + row * (CardH + Gap));
                // Each family is stored with its button so that Refresh can highlight the current
                // target.
                Cards.Add(new KeyValuePair<RoofFamily, Button>(family, BuildCard(view, family, pos)));
            }

            // The hint line sits at the top of the footer band, which is FooterH above the bottom
            // of the view.
            UiKit.NewText("Hint", view, new Vector2(Pad, _roofsHeight - FooterH), new Vector2(W - Pad * 2f, 24f), Lang.Get("menu_hint"), 14f, UiKit.TextDim, TextAlignmentOptions.Center, false);
            Credits(view, _roofsHeight);
        }

        private static void Credits(RectTransform view, float height)
        {
            // Right-aligned in the bottom-right corner, 20 units above the bottom edge of the view
            // it is given.
            UiKit.NewText("Credits", view, new Vector2(W - Pad - 260f, height - 20f), new Vector2(260f, 16f), "EasyRoofing 1.0.0 - ZenbeDor", 11f, UiKit.GoldDim, TextAlignmentOptions.MidlineRight, false);
        }

        private static Button BuildCard(Transform parent, RoofFamily family, Vector2 pos)
        {
            // The button is created with an empty label, and the loop below rewrites every text
            // child it contains.
            Button button = UiKit.NewButton("Roof_" + family.Key, parent, pos, new Vector2(CardW, CardH), string.Empty, 18f);
            IconSlot(button.transform, new Vector2(12f, 10f), family.Icon);

            // Push the label to the right of the icon.
            TMP_Text[] texts = button.GetComponentsInChildren<TMP_Text>(true);
            foreach (TMP_Text text in texts)
            {
                text.rectTransform.anchorMin = Vector2.zero;
                text.rectTransform.anchorMax = Vector2.one;
                text.rectTransform.offsetMin = new Vector2(86f, 6f);
                text.rectTransform.offsetMax = new Vector2(-10f, -6f);
                text.alignment = TextAlignmentOptions.MidlineLeft;
                text.enableAutoSizing = false;
                text.fontSize = 18f;
                text.textWrappingMode = TextWrappingModes.Normal;
                text.overflowMode = TextOverflowModes.Ellipsis;
                text.richText = true;
                // The first line is the bold family name. The second, smaller and tinted line
                // shows the shape count and the cost of the base piece as returned by Cost.
                text.text = "<b>" + family.DisplayName + "</b>\n<size=13><color=#C9BFA9>" + Lang.Format("menu_shapes", family.Shapes.Count) + "   •   " + Lang.Format("menu_per_piece", Cost(family.BasePiece)) + "</color></size>";
            }

            button.onClick.AddListener(
                delegate
                {
                    UiKit.PlayClick();
                    // Choosing a card sets the roofing target and closes the menu in one step.
                    RooferController.SetTarget(family);
                    Close();
                });
            return button;
        }

        // Bordered icon slot.
        private static void IconSlot(Transform parent, Vector2 pos, Sprite sprite)
        {
            // Uses the slot sprite and image type from UiKit when one is available, and a plain
            // dark fill otherwise.
            UiKit.GetSlotStyle(out Sprite slot, out Image.Type type);
            Image frame = UiKit.NewImage("Slot", parent, pos, new Vector2(64f, 64f), slot != null ? UiKit.SlotTint : UiKit.DarkFill);
            if (slot != null)
            {
                frame.sprite = slot;
                frame.type = type;
            }

            // The icon is inset 4 units on each side, so 4 + 56 + 4 = 64 fills the frame.
            Image picture = UiKit.NewImage("Icon", frame.transform, new Vector2(4f, 4f), new Vector2(IconSize, IconSize), Color.white);
            picture.sprite = sprite;
            picture.preserveAspect = true;
            if (sprite == null)
            {
                // A Unity Image with no sprite draws a solid rectangle, so a missing icon is made
                // transparent instead.
                picture.color = Color.clear;
            }
        }

        /// <summary>
        /// Lists each usable requirement as its amount followed by the localised item name, joined
        /// by ", ". For example, two requirements of 2 and 1 give "2 A, 1 B". Entries that are
        /// null, have no item or have an amount of zero or less are skipped. If nothing is left,
        /// the free text is returned.
        /// </summary>
        private static string Cost(Piece piece)
        {
            if (piece == null || piece.m_resources == null)
            {
                return Lang.Get("menu_free");
            }

            StringBuilder text = new StringBuilder();
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }

                if (text.Length > 0)
                {
                    text.Append(", ");
                }

                text.Append(requirement.m_amount).Append(' ').Append(Lang.Game(requirement.m_resItem.m_itemData.m_shared.m_name));
            }

            return text.Length > 0 ? text.ToString() : Lang.Get("menu_free");
        }

        /// <summary>
        /// Highlights only the card whose family is the current target, then sets every label's
        /// font style back to Normal after SetSelected runs.
        /// </summary>
        private static void Refresh()
        {
            RoofFamily target = RooferController.Target;
            foreach (KeyValuePair<RoofFamily, Button> card in Cards)
            {
                UiKit.SetSelected(card.Value, card.Key == target);
                TMP_Text[] texts = card.Value.GetComponentsInChildren<TMP_Text>(true);
                foreach (TMP_Text text in texts)
                {
                    text.fontStyle = FontStyles.Normal;
                }
            }
        }

        private static void BuildGuide(RectTransform view, List<RoofFamily> families)
        {
            // The guide has five steps of 86 units each, so its height is 92 + 430 + 70 + 6 = 598.
            _guideHeight = HeaderH + 5 * StepH + GuideFooterH + 6f;
            Header(view, Lang.Get("guide_title"), Lang.Get("menu_title"));

            // One icon per step, by index: the last family's icon, the hammer item, the chest
            // piece, a resource of the target, and the rune item. A null entry stays transparent
            // in IconSlot.
            Sprite[] icons = new Sprite[] { families.Count > 0 ? families[families.Count - 1].Icon : null, ItemIcon(RooferItems.HammerDrop), RooferItems.ChestPrefab != null ? RooferItems.ChestPrefab.GetComponent<Piece>().m_icon : null, ResourceIcon(families), ItemIcon(RooferItems.RuneDrop) };
            for (int i = 0; i < 5; i++)
            {
                float y = HeaderH + i * StepH;
                // A faint separator goes at the top of every step except the first.
                if (i > 0)
                {
                    UiKit.NewImage("Line", view, new Vector2(Pad + 110f, y - 1f), new Vector2(W - Pad * 2f - 130f, 1f), new Color(UiKit.GoldDim.r, UiKit.GoldDim.g, UiKit.GoldDim.b, 0.3f));
                }

                UiKit.NewText("Number", view, new Vector2(Pad, y + 18f), new Vector2(34f, 44f), (i + 1).ToString(), 34f, UiKit.Gold, TextAlignmentOptions.Center, false, UiKit.TitleFont);
                IconSlot(view, new Vector2(Pad + 40f, y + 11f), icons[i]);

                // Text starts at 22 + 118 = 140 and is 680 − 140 − 22 = 518 units wide, to the
                // right of the number and the icon.
                float textLeft = Pad + 118f;
                float textWidth = W - textLeft - Pad;
                TMP_Text title = UiKit.NewText("StepTitle", view, new Vector2(textLeft, y + 10f), new Vector2(textWidth, 24f), Lang.Get("guide_" + (i + 1) + "_t"), 19f, UiKit.Gold, TextAlignmentOptions.MidlineLeft, false);
                title.fontStyle = FontStyles.Bold;

                TMP_Text body = UiKit.NewText("StepText", view, new Vector2(textLeft, y + 34f), new Vector2(textWidth, StepH - 40f), Lang.Get("guide_" + (i + 1) + "_d"), 14.5f, UiKit.TextColor, TextAlignmentOptions.TopLeft, true);
                body.overflowMode = TextOverflowModes.Ellipsis;

                // Scale long text down instead of letting it clip.
                body.enableAutoSizing = true;
                body.fontSizeMin = 11f;
                body.fontSizeMax = 14.5f;
            }

            // Centred at x = 340 − 110 = 230, at y = 598 − 70 + 10 = 538 inside the guide footer.
            Button back = UiKit.NewButton("Back", view, new Vector2(W * 0.5f - 110f, _guideHeight - GuideFooterH + 10f), new Vector2(220f, 40f), Lang.Get("guide_back"), 19f);
            back.onClick.AddListener(delegate { UiKit.PlayClick(); ShowView(false); });

            Credits(view, _guideHeight);
        }

        /// <summary>
        /// Returns the first icon from the item's shared data. It returns null when there is no
        /// drop or the icon list is empty.
        /// </summary>
        private static Sprite ItemIcon(ItemDrop drop)
        {
            if (drop == null)
            {
                return null;
            }

            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        private static Sprite ResourceIcon(List<RoofFamily> families)
        {
            // Uses the current target first and the last family as a fallback. It returns the icon
            // of the first requirement that has an item, whatever its amount.
            RoofFamily family = RooferController.Target ?? (families.Count > 0 ? families[families.Count - 1] : null);
            Piece piece = family != null ? family.BasePiece : null;
            if (piece == null || piece.m_resources == null)
            {
                return null;
            }

            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement != null && requirement.m_resItem != null)
                {
                    return ItemIcon(requirement.m_resItem);
                }
            }

            return null;
        }

        /// <summary>
        /// Root of the whole menu. It is null until Build succeeds, and again after
        /// OnInventoryAwake or a failed build.
        /// </summary>
        private static GameObject _window;
        private static RectTransform _windowRect;
        private static RectTransform _roofsView;
        private static RectTransform _guideView;
        private const float W = 680f;
        private const float Pad = 22f;
        private const float HeaderH = 92f;
        private const float FooterH = 44f;
        private const float CardW = 304f;
        private const float CardH = 84f;
        private const float Gap = 14f;
        private const float IconSize = 56f;
        private const float StepH = 86f;
        private const float GuideFooterH = 70f;
        private static float _roofsHeight;
        private static float _guideHeight;
        /// <summary>
        /// -1 means the window has not been built since the last inventory awake.
        /// </summary>
        private static int _familyCount = -1;
        /// <summary>
        /// -1 means no close is waiting to be reported by ClosedThisFrame.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>
        /// Pairs of family and card button, in the same order as the grid. Refilled on each Build.
        /// </summary>
        private static readonly List<KeyValuePair<RoofFamily, Button>> Cards = new List<KeyValuePair<RoofFamily, Button>>();

        internal static bool IsOpen { get; private set; }

        /// <summary>
        /// Returns true only during the frame in which Close ran. A read in any later frame resets
        /// the marker, so later reads return false quickly.
        /// </summary>
        internal static bool ClosedThisFrame
        {
            get
            {
                if (_closedFrame < 0)
                {
                    return false;
                }

                if (_closedFrame == Time.frameCount)
                {
                    return true;
                }

                _closedFrame = -1;
                return false;
            }
        }
    }
}
