/*
 * Drives a roof-replacement mode that is live only while a particular hammer is equipped. The
 * local player picks a target roof family, paints and erases nearby roof pieces with a resizable
 * circular brush, then confirms and switches to placing a chest piece. Update runs the per-frame
 * path: it samples the aim point, gathers the pieces under the brush, recolours them through
 * Highlights, and adds them to or removes them from the selection. Choose and Unchoose keep
 * Chosen, TargetOf and RunningCost in step and bump _selectionVersion, which invalidates the
 * brush, hint and cost caches. Reset returns all of this shared static state to the painting step.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EasyRoofing
{
    internal static class RooferController
    {
        /// <summary>
        /// The two phases of the mode. Brushing happens only in Painting; in PlacingChest the
        /// vanilla build action is let through so the chest can be placed.
        /// </summary>
        internal enum Step
        {
            Painting,
            PlacingChest
        }

        private static Step _step = Step.Painting;

        /// <summary>
        /// Chosen is the current selection. Brushed holds only the pieces that got a hover colour
        /// at the last brush sample.
        /// </summary>
        private static readonly HashSet<Piece> Chosen = new HashSet<Piece>();
        private static readonly HashSet<Piece> Brushed = new HashSet<Piece>();
        /// <summary>
        /// Scratch set that Selection.Brush refills on each sample, so no new set is allocated per
        /// frame.
        /// </summary>
        private static readonly HashSet<Piece> BrushBuffer = new HashSet<Piece>();
        private const float RadiusStep = .5f;
        /// <summary>
        /// Negative values are sentinels. A radius of -1 means it has not yet been loaded from
        /// config, and a change time of -1 means no radius change is waiting to be saved.
        /// </summary>
        private static float _radius = -1f;
        private static float _radiusChangedAt = -1f;
        /// <summary>
        /// Maps each chosen piece to the target-family piece it will become, so Unchoose refunds
        /// exactly what Choose charged. The value is null when no equivalent exists.
        /// </summary>
        private static readonly Dictionary<Piece, Piece> TargetOf = new Dictionary<Piece, Piece>();
        /// <summary>
        /// Maps item prefab name to the total amount needed for the whole selection. Keys whose
        /// total falls to zero or below are removed.
        /// </summary>
        private static readonly Dictionary<string, int> RunningCost = new Dictionary<string, int>();
        /// <summary>
        /// Scratch list for Prune, because Chosen cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Piece> DeadPieces = new List<Piece>();
        /// <summary>
        /// Unity's overloaded == makes destroyed pieces compare equal to null as well.
        /// </summary>
        private static readonly Predicate<Piece> IsDestroyed = p => p == null;

        internal static RoofFamily Target { get; private set; }
        /// <summary>
        /// Incremented on every selection change and by Reset. The brush key, hint version and cost
        /// cache all fold it in.
        /// </summary>
        private static int _selectionVersion;
        internal static bool Active { get; private set; }

        /// <summary>
        /// Acts only when the hammer state differs from Active, so Activate and Deactivate each run
        /// once per transition.
        /// </summary>
        internal static void RefreshActive()
        {
            bool wanted = RooferItems.IsHammerEquipped();
            if (wanted == Active)
            {
                return;
            }

            if (wanted)
            {
                Activate();
            }
            else
            {
                Deactivate();
            }
        }

        private static void Activate()
        {
            Active = true;
            // BrushKey never returns 0, so this forces the first Update to take a fresh brush
            // sample.
            _lastBrushKey = 0;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.enabled = true;
            }
        }

        /// <summary>
        /// Target is kept across deactivation. A pending selection or the chest step is discarded
        /// through Reset; otherwise only the hover colours are undone. The radius is saved
        /// immediately, bypassing the one-second wait.
        /// </summary>
        internal static void Deactivate()
        {
            Active = false;
            RoofMenu.Close();
            if (_step != Step.Painting || Chosen.Count > 0)
            {
                Reset();
            }
            else
            {
                ClearBrush();
            }

            SaveRadius(true);
            HintHud.Hide();
            if (Plugin.Instance != null)
            {
                Plugin.Instance.enabled = false;
            }
        }

        internal static bool SuppressVanillaBuild(Player player)
        {
            // True only for the local player during painting, so clicks paint instead of building.
            return Active && _step != Step.PlacingChest && player == Player.m_localPlayer;
        }

        /// <summary>
        /// Building the ritual's chest itself, which must NOT be suppressed.
        /// </summary>
        internal static bool IsPlacingChest
        {
            get { return Active && _step == Step.PlacingChest; }
        }


        /// <summary>
        /// Loaded lazily from config on first read and clamped to the 0.5–10 range that the wheel
        /// also enforces.
        /// </summary>
        private static float Radius
        {
            get
            {
                if (_radius < 0f)
                {
                    _radius = Mathf.Clamp(Plugin.BrushRadius.Value, .5f, 10f);
                }

                return _radius;
            }
        }

        /// <summary>
        /// Debounced write of the radius to config. With now false, it waits until a full second
        /// has passed since the last wheel change. For example, a change at t=5.0 is written by the
        /// first Update at t≥6.0, after which the pending mark is cleared.
        /// </summary>
        private static void SaveRadius(bool now)
        {
            if (_radiusChangedAt < 0f || (!now && Time.time - _radiusChangedAt < 1f))
            {
                return;
            }

            _radiusChangedAt = -1f;
            Plugin.BrushRadius.Value = _radius;
        }

        /// <summary>
        /// The order matters. A missing or dead player deactivates, and the hint is shown even
        /// while input is blocked. Cancel is checked before the chest-step return, so cancelling
        /// still works while the chest is being placed.
        /// </summary>
        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                Deactivate();
                return;
            }

            SaveRadius(false);
            HintHud.Show(HintVersion(), HintBuilder);
            if (InputBlocked(player))
            {
                ClearBrush();
                return;
            }

            // Cancel is consumed only when there is a selection or a chest step to drop.
            if (ZInput.GetKeyDown(Plugin.CancelKey.Value, false) && (_step != Step.Painting || Chosen.Count > 0))
            {
                Reset();
                player.Message(MessageHud.MessageType.Center, Lang.Get("cancelled"));
                return;
            }

            if (_step == Step.PlacingChest)
            {
                ClearBrush();
                return;
            }

            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f)
            {
                // Each wheel notch moves the radius by 0.5, e.g. 2 → 2.5. At 10 it stays at 10,
                // and the Approximately check then avoids marking an unsaved change.
                float size = Mathf.Clamp(Radius + Mathf.Sign(wheel) * RadiusStep, .5f, 10f);
                if (!Mathf.Approximately(size, _radius))
                {
                    _radius = size;
                    _radiusChangedAt = Time.time;
                }
            }

            // Right click toggles between the menu and validation depending on whether anything is
            // selected.
            if (ZInput.GetButtonDown("BuildMenu"))
            {
                ClearBrush();
                // A painted roof is already a selection, so a second right
                // click ends the ritual instead of discarding the work.
                if (Chosen.Count > 0)
                {
                    Validate(player);
                }
                else
                {
                    RoofMenu.Open();
                }
                return;
            }

            bool painting = ZInput.GetButton("Attack");
            // Painting takes precedence: holding both buttons paints.
            bool erasing = !painting && ZInput.GetButton("Remove");
            if (painting && Target == null)
            {
                if (ZInput.GetButtonDown("Attack"))
                {
                    player.Message(MessageHud.MessageType.Center, Lang.Get("need_target"));
                }
                ClearBrush();
                return;
            }

            Vector3 point;
            // Without a target nothing is hovered either. A failed aim likewise removes any hover
            // colours left from the previous frame.
            if (Target == null || !Selection.AimPoint(Plugin.AimRange.Value, out point))
            {
                ClearBrush();
                return;
            }

            // Skips the whole sample when the point (quantised to 0.02 units), radius, mode,
            // selection and target are all unchanged since the last one.
            if (BrushKey(point, painting, erasing) == _lastBrushKey)
            {
                return;
            }

            Selection.Brush(point, Radius, BrushBuffer);
            UpdateBrush(BrushBuffer, erasing);
            if (painting)
            {
                Paint(player);
            }
            else if (erasing)
            {
                Erase();
            }
            // The key is recomputed after Paint or Erase because those bump _selectionVersion.
            // Storing the post-change key lets the next identical frame be skipped.
            _lastBrushKey = BrushKey(point, painting, erasing);
        }

        private static int _lastBrushKey;

        /// <summary>
        /// Folds each input into a 397-multiplier hash that wraps on overflow. Position is
        /// multiplied by 50 before rounding (0.02-unit steps), radius is taken in tenths, and the
        /// mode is encoded as 1, 2 or 3. A result of 0 is mapped to 1 so that 0 stays reserved for
        /// "no previous sample".
        /// </summary>
        private static int BrushKey(Vector3 point, bool painting, bool erasing)
        {
            int hash = Mathf.RoundToInt(point.x * 50f);
            hash = unchecked(hash * 397 + Mathf.RoundToInt(point.y * 50f));
            hash = unchecked(hash * 397 + Mathf.RoundToInt(point.z * 50f));
            hash = unchecked(hash * 397 + Mathf.RoundToInt(Radius * 10f));
            hash = unchecked(hash * 397 + (painting ? 1 : erasing ? 2 : 3));
            hash = unchecked(hash * 397 + _selectionVersion);
            hash = unchecked(hash * 397 + (Target != null ? Target.GetHashCode() : 0));
            return hash == 0 ? 1 : hash;
        }

        /// <summary>
        /// Any open game UI, free-fly camera, cutscene, teleport or focused chat blocks brushing.
        /// The frame in which the roof menu closes also counts as blocked.
        /// </summary>
        private static bool InputBlocked(Player player)
        {
            return RoofMenu.IsOpen ||
                   RoofMenu.ClosedThisFrame ||
                   InventoryGui.IsVisible() ||
                   Menu.IsVisible() ||
                   Console.IsVisible() ||
                   TextInput.IsVisible() ||
                   Minimap.IsOpen() ||
                   StoreGui.IsVisible() ||
                   Hud.IsPieceSelectionVisible() ||
                   GameCamera.InFreeFly() ||
                   (Chat.instance != null && Chat.instance.HasFocus()) ||
                   player.InCutscene() ||
                   player.IsTeleporting();
        }

        private enum BrushState
        {
            Ignored,
            Add,
            Remove,
            Invalid
        }

        /// <summary>
        /// The checks run in a fixed order. A chosen piece gives Remove when erasing, otherwise
        /// Ignored. Erasing ignores unchosen pieces. Unidentified pieces, pieces already in the
        /// target family and pieces that may not be modified are Ignored. The rest are Add if the
        /// target family has an equivalent prefab, otherwise Invalid.
        /// </summary>
        private static BrushState StateOf(Piece p, bool erasing)
        {
            if (Chosen.Contains(p))
            {
                return erasing ? BrushState.Remove : BrushState.Ignored;
            }

            if (erasing)
            {
                return BrushState.Ignored;
            }

            RoofFamily family;
            string prefab;
            if (!RoofFamilies.Identify(p, out family, out prefab) || family == Target)
            {
                return BrushState.Ignored;
            }

            if (!Selection.CanModify(p))
            {
                return BrushState.Ignored;
            }

            return RoofFamilies.Equivalent(p, Target) != null ? BrushState.Add : BrushState.Invalid;
        }

        /// <summary>
        /// Applies a brush sample: pieces that left it are restored, so only
        /// the roof actually under the cursor keeps its colour.
        /// </summary>
        private static void UpdateBrush(HashSet<Piece> now, bool erasing)
        {
            // Pieces that have left the brush go back to their resting colour before Brushed is
            // rebuilt.
            foreach (Piece p in Brushed)
            {
                if (p != null && !now.Contains(p))
                {
                    Restore(p);
                }
            }

            Brushed.Clear();
            foreach (Piece p in now)
            {
                switch (StateOf(p, erasing))
                {
                    case BrushState.Add:
                        Highlights.Set(p, Highlights.Hover);
                        break;
                    case BrushState.Remove:
                        Highlights.Set(p, Highlights.HoverRemove);
                        break;
                    case BrushState.Invalid:
                        Highlights.Set(p, Highlights.Invalid);
                        break;
                    // Ignored pieces are restored and never enter Brushed, so Paint and Erase
                    // never see them.
                    default:
                        Restore(p);
                        continue;
                }

                Brushed.Add(p);
            }
        }

        /// <summary>
        /// Time of the last "limit reached" message, used to show it at most once every two
        /// seconds.
        /// </summary>
        private static float _lastLimitMessage;

        /// <summary>
        /// Resets the key even when nothing is hovered, so the next valid aim always resamples.
        /// </summary>
        private static void ClearBrush()
        {
            _lastBrushKey = 0;
            if (Brushed.Count == 0)
            {
                return;
            }

            foreach (Piece p in Brushed)
            {
                Restore(p);
            }

            Brushed.Clear();
        }

        /// <summary>
        /// Walks Brushed and rechecks each state, skipping Invalid pieces. It stops at the
        /// configured limit. For example, with a limit of 200, 199 chosen and five Add pieces
        /// brushed, one is chosen and then the message is shown and the loop returns.
        /// </summary>
        private static void Paint(Player player)
        {
            int limit = Plugin.MaxPieces.Value;
            foreach (Piece p in Brushed)
            {
                if (p == null || StateOf(p, false) != BrushState.Add)
                {
                    continue;
                }

                if (Chosen.Count >= limit)
                {
                    if (Time.time - _lastLimitMessage > 2f)
                    {
                        _lastLimitMessage = Time.time;
                        player.Message(MessageHud.MessageType.Center, Lang.Format("limit_reached", limit));
                    }
                    return;
                }

                Choose(p);
                Highlights.Set(p, Highlights.Selected);
            }
        }

        /// <summary>
        /// Unchoose returns false for pieces that were not selected, so only deselected pieces lose
        /// their highlight.
        /// </summary>
        private static void Erase()
        {
            foreach (Piece p in Brushed)
            {
                if (p != null && Unchoose(p))
                {
                    Highlights.Clear(p);
                }
            }
        }


        /// <summary>
        /// Adding a duplicate is a no-op. With no equivalent prefab the recorded target is null and
        /// AddCost charges nothing.
        /// </summary>
        private static void Choose(Piece p)
        {
            if (!Chosen.Add(p))
            {
                return;
            }

            GameObject prefab = RoofFamilies.Equivalent(p, Target);
            Piece target = prefab != null ? prefab.GetComponent<Piece>() : null;
            TargetOf[p] = target;
            AddCost(target, 1);
            _selectionVersion++;
        }

        private static bool Unchoose(Piece p)
        {
            if (!Chosen.Remove(p))
            {
                return false;
            }

            Piece target;
            if (TargetOf.TryGetValue(p, out target))
            {
                AddCost(target, -1);
            }
            TargetOf.Remove(p);
            _selectionVersion++;
            return true;
        }

        /// <summary>
        /// Charges and refunds the prefab each piece will become, not the roof
        /// being replaced: they differ in price and only the former matters.
        /// </summary>
        private static void AddCost(Piece target, int sign)
        {
            if (target == null || target.m_resources == null)
            {
                return;
            }

            foreach (Piece.Requirement r in target.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0)
                {
                    continue;
                }

                // Keyed by the item prefab's GameObject name, which Slots and Costs look up again
                // through ObjectDB.GetItemPrefab.
                string id = r.m_resItem.gameObject.name;
                int total;
                RunningCost.TryGetValue(id, out total);
                // Totals accumulate per item. For example, a target piece needing 2 wood chosen
                // three times gives 6; unchoosing one gives 4, and a total of 0 drops the key so
                // no empty row is listed.
                total += sign * r.m_amount;
                if (total > 0)
                {
                    RunningCost[id] = total;
                }
                else
                {
                    RunningCost.Remove(id);
                }
            }
        }

        /// <summary>
        /// Puts a piece back to its resting look: the selected colour if it is chosen, otherwise
        /// none.
        /// </summary>
        private static void Restore(Piece piece)
        {
            if (piece == null)
            {
                return;
            }

            if (Chosen.Contains(piece))
            {
                Highlights.Set(piece, Highlights.Selected);
            }
            else
            {
                Highlights.Clear(piece);
            }
        }

        /// <summary>
        /// Destroyed pieces are pruned first so the count and the size check ignore them. The
        /// selection is accepted only if its stacks fit the largest chest grid; the step then
        /// switches and the chest piece is selected for building.
        /// </summary>
        private static void Validate(Player player)
        {
            Prune();
            if (Chosen.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Lang.Get("nothing_selected"));
                return;
            }

            int needed = Slots(BuildData().Required);
            int maxSlots = RitualChest.MaxWidth * RitualChest.MaxHeight;
            if (needed > maxSlots)
            {
                player.Message(MessageHud.MessageType.Center, Lang.Format("too_big", needed, maxSlots));
                return;
            }

            _step = Step.PlacingChest;
            SelectChestPiece(player);
            player.Message(MessageHud.MessageType.Center, Lang.Get("validated"));
        }

        /// <summary>
        /// Recomputes the requirements from the chosen pieces instead of reading RunningCost. It
        /// records each piece's prefab name and transform, and stores the target key (empty when
        /// there is no target) along with the chest size that fits the stacks.
        /// </summary>
        internal static RitualData BuildData()
        {
            var data = new RitualData { Target = Target != null ? Target.Key : string.Empty };
            foreach (Piece p in Chosen)
            {
                if (p == null)
                {
                    continue;
                }

                data.Pieces.Add(new PieceRecord
                {
                    Prefab = Utils.GetPrefabName(p.gameObject),
                    Position = p.transform.position,
                    Rotation = p.transform.rotation
                });

                GameObject targetPrefab = RoofFamilies.Equivalent(p, Target);
                Piece target = targetPrefab != null ? targetPrefab.GetComponent<Piece>() : null;
                if (target == null || target.m_resources == null)
                {
                    continue;
                }

                foreach (Piece.Requirement r in target.m_resources)
                {
                    if (r == null || r.m_resItem == null || r.m_amount <= 0)
                    {
                        continue;
                    }

                    string id = r.m_resItem.gameObject.name;
                    int total;
                    data.Required.TryGetValue(id, out total);
                    data.Required[id] = total + r.m_amount;
                }
            }

            int width;
            int height;
            RitualChest.SizeFor(Slots(data.Required), out width, out height);
            data.Width = width;
            data.Height = height;
            return data;
        }

        /// <summary>
        /// The chest needs one slot per stack, not one per item.
        /// </summary>
        private static int Slots(Dictionary<string, int> items)
        {
            int slots = 0;
            foreach (KeyValuePair<string, int> e in items)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(e.Key) : null;
                int stack = prefab != null ? Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize) : 1;
                slots += Mathf.CeilToInt(e.Value / (float)stack);
            }

            return slots;
        }

        /// <summary>
        /// Points the hammer's table at the Misc category, then calls the player's non-public
        /// refresh and ghost-setup methods by name through Harmony's Traverse, each only if it
        /// exists.
        /// </summary>
        private static void SelectChestPiece(Player player)
        {
            PieceTable table = RooferItems.Table;
            if (table != null)
            {
                table.SetCategory(Piece.PieceCategory.Misc);
                // First category where the chest sits: the placement mode
                // searches the pieces of a category, not a whole table.
                table.SetSelected(Vector2Int.zero);
            }

            Traverse t = Traverse.Create(player);
            if (t.Method("UpdateAvailablePiecesList").MethodExists())
            {
                t.Method("UpdateAvailablePiecesList").GetValue();
            }

            if (t.Method("SetupPlacementGhost").MethodExists())
            {
                t.Method("SetupPlacementGhost").GetValue();
            }
        }

        /// <summary>
        /// The player is read before Reset and only receives the message if present.
        /// </summary>
        internal static void OnChestPlaced()
        {
            Player player = Player.m_localPlayer;
            Reset();
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, Lang.Get("chest_placed"));
            }
        }

        /// <summary>
        /// Choosing the same family does nothing. Any other change discards the selection, since
        /// its targets and costs belong to the old family. A null family clears the target without
        /// a message.
        /// </summary>
        internal static void SetTarget(RoofFamily family)
        {
            if (family == Target)
            {
                return;
            }

            Target = family;
            if (_step != Step.Painting || Chosen.Count > 0)
            {
                Reset();
            }

            Player player = Player.m_localPlayer;
            if (player != null && family != null)
            {
                player.Message(MessageHud.MessageType.Center, Lang.Format("target_set", family.DisplayName));
            }
        }

        /// <summary>
        /// Two passes: dead pieces are collected first, then unchosen, so their recorded cost is
        /// refunded.
        /// </summary>
        private static void Prune()
        {
            foreach (Piece p in Chosen)
            {
                if (p == null)
                {
                    DeadPieces.Add(p);
                }
            }

            foreach (Piece p in DeadPieces)
            {
                Unchoose(p);
            }
            DeadPieces.Clear();

            Brushed.RemoveWhere(IsDestroyed);
            Highlights.PruneDestroyed();
        }

        /// <summary>
        /// Clears the selection, its costs and highlights and returns to painting. Target and
        /// Active are kept, and the version bump invalidates cached keys and costs.
        /// </summary>
        internal static void Reset()
        {
            Brushed.Clear();
            Chosen.Clear();
            TargetOf.Clear();
            RunningCost.Clear();
            _selectionVersion++;
            Highlights.ClearAll();
            _step = Step.Painting;
        }

        /// <summary>
        /// A single hint model is refilled in place, and the builder delegate is created once
        /// rather than on each frame's Show call.
        /// </summary>
        private static readonly HintModel Hint = new HintModel();
        private static readonly Func<HintModel> HintBuilder = BuildHint;

        /// <summary>
        /// Hashes the values the hint text depends on: step, target key, selection version, radius
        /// in tenths and the cancel key.
        /// </summary>
        private static int HintVersion()
        {
            int hash = unchecked(((int)_step + 1) * 397 + (Target != null ? Target.Key.GetHashCode() : 0));
            hash = unchecked(hash * 397 + _selectionVersion);
            hash = unchecked(hash * 397 + Mathf.RoundToInt(Radius * 10f));
            return unchecked(hash * 397 + (int)Plugin.CancelKey.Value);
        }

        /// <summary>
        /// Four layouts are possible: chest placement, no target, a target with an empty selection,
        /// and a target with pieces. The shared model's lists and optional fields are cleared
        /// first, so nothing leaks between layouts.
        /// </summary>
        private static HintModel BuildHint()
        {
            HintModel hint = Hint;
            hint.Costs.Clear();
            hint.Keys.Clear();
            hint.Footer = null;
            hint.Info = null;
            string cancel = KeyName(Plugin.CancelKey.Value);

            if (_step == Step.PlacingChest)
            {
                hint.Icon = RooferItems.ChestPrefab != null ? RooferItems.ChestPrefab.GetComponent<Piece>().m_icon : null;
                hint.Title = Lang.Get("hint_chest");
                hint.Info = Lang.Format("hint_pieces", Chosen.Count);
                hint.Keys.Add(Pair(Lang.Get("key_lmb"), Lang.Get("act_place")));
                hint.Keys.Add(Pair(cancel, Lang.Get("act_cancel")));
                return hint;
            }

            if (Target == null)
            {
                hint.Icon = null;
                hint.Title = Lang.Get("hint_no_target");
                hint.Keys.Add(Pair(Lang.Get("key_rmb"), Lang.Get("act_choose")));
                hint.Footer = Lang.Get("hint_help");
                return hint;
            }

            hint.Icon = Target.Icon;
            hint.Title = Lang.Format("hint_target", Target.DisplayName);
            string brush = Lang.Format("hint_brush", Radius.ToString("0.#"));
            if (Chosen.Count == 0)
            {
                hint.Info = brush;
                hint.Keys.Add(Pair(Lang.Get("key_lmb"), Lang.Get("act_paint")));
                hint.Keys.Add(Pair(Lang.Get("key_wheel"), Lang.Get("act_size")));
                hint.Keys.Add(Pair(Lang.Get("key_rmb"), Lang.Get("act_change")));
                hint.Footer = Lang.Get("hint_help");
                return hint;
            }

            hint.Info = Lang.Format("hint_pieces", Chosen.Count) + "   " + brush;
            hint.Costs.AddRange(Costs());
            hint.Keys.Add(Pair(Lang.Get("key_lmb"), Lang.Get("act_paint")));
            hint.Keys.Add(Pair(Lang.Get("key_mmb"), Lang.Get("act_erase")));
            hint.Keys.Add(Pair(Lang.Get("key_wheel"), Lang.Get("act_size")));
            hint.Keys.Add(Pair(Lang.Get("key_rmb"), Lang.Get("act_validate")));
            hint.Keys.Add(Pair(cancel, Lang.Get("act_clear")));
            return hint;
        }

        private static KeyValuePair<string, string> Pair(string key, string action)
        {
            return new KeyValuePair<string, string>(key, action);
        }

        private static int _costVersion = -1;
        private static readonly List<KeyValuePair<Sprite, string>> CostCache = new List<KeyValuePair<Sprite, string>>();

        /// <summary>
        /// Cached by selection version and target. This relies on every RunningCost change also
        /// bumping _selectionVersion, which Choose, Unchoose and Reset all do.
        /// </summary>
        private static List<KeyValuePair<Sprite, string>> Costs()
        {
            int version = unchecked(_selectionVersion * 31 + (Target != null ? Target.Key.GetHashCode() : 0));
            if (version == _costVersion)
            {
                return CostCache;
            }

            _costVersion = version;
            CostCache.Clear();
            foreach (KeyValuePair<string, int> c in RunningCost)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(c.Key) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                Sprite icon = item != null && item.m_itemData.m_shared.m_icons != null && item.m_itemData.m_shared.m_icons.Length > 0 ? item.m_itemData.m_shared.m_icons[0] : null;
                // When an icon exists only the number is shown; otherwise the number is followed
                // by the localised item name, or the raw prefab name if the item is unknown.
                string text = icon != null ? c.Value.ToString() : c.Value + " " + Lang.Game(item != null ? item.m_itemData.m_shared.m_name : c.Key);
                CostCache.Add(new KeyValuePair<Sprite, string>(icon, text));
            }

            return CostCache;
        }

        /// <summary>
        /// Looks up "keycode_" plus the key's name. A lookup that comes back as that same string is
        /// treated as untranslated, and the enum name is used instead.
        /// </summary>
        private static string KeyName(KeyCode key)
        {
            string bound = Lang.Get("keycode_" + key);
            return bound != "keycode_" + key ? bound : key.ToString();
        }
    }
}
