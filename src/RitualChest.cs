/*
 * Ties a Valheim container to a ritual whose data is held in string and int keys on the object's
 * ZDO: a target, a list of pieces, the items required, a grid size, a state and a start time. A
 * static handoff (Pending) is written into the ZDO when a fresh chest wakes. Start then registers
 * the chest by its inventory, applies the saved grid size and checks whether it should dissolve.
 * OnContentChanged keeps the size in step and schedules or cancels the delayed Vanish. The
 * remaining members read the ZDO on demand: requirement parsing and hover text are cached by the
 * ZDO's DataRevision, and the item counts come from the live inventory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// One instance per ritual chest; it needs a ZNetView and a Container on the same object, and
    /// most members return early or yield empty values when either is missing or the ZDO is
    /// invalid.
    /// </summary>
    internal sealed class RitualChest : MonoBehaviour
    {
        /// <summary>
        /// Upper bounds used by SizeFor when shaping the inventory grid.
        /// </summary>
        internal const int MaxWidth = 8;
        internal const int MaxHeight = 4;

        /// <summary>
        /// Ritual states stored under KeyState; 0 is the unset default and is treated like Done
        /// when deciding whether an empty chest may vanish.
        /// </summary>
        internal const int StateWaiting = 1;
        internal const int StateRunning = 2;
        internal const int StateDone = 3;

        /// <summary>
        /// ZDO key names; Write, the getters and the parsers must all use the same keys and
        /// formats.
        /// </summary>
        private const string KeyState = "er_state";
        private const string KeyTarget = "er_target";
        private const string KeyPieces = "er_pieces";
        private const string KeyRequired = "er_req";
        private const string KeyWidth = "er_w";
        private const string KeyHeight = "er_h";
        private const string KeyStarted = "er_started";

        /// <summary>
        /// A run whose recorded start is older than this many game seconds counts as stale in
        /// IsStaleRun.
        /// </summary>
        private const double StaleRunSeconds = 60.0;

        /// <summary>
        /// Handoff read by Awake: the first owned chest that wakes with state 0 while Pending is
        /// set and not yet consumed copies it into its ZDO and flips PendingConsumed, so later
        /// chests do not copy it again.
        /// </summary>
        internal static RitualData Pending;
        internal static bool PendingConsumed;

        /// <summary>
        /// Maps each live chest's inventory to its chest so Of can find the chest from an
        /// Inventory; entries are added in Start and removed in OnDestroy.
        /// </summary>
        private static readonly Dictionary<Inventory, RitualChest> ByInventory = new Dictionary<Inventory, RitualChest>();

        /// <summary>
        /// Direct access to Inventory's private grid-size fields, so ApplySize can resize an
        /// inventory that already exists.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, int> InvWidth = AccessTools.FieldRefAccess<Inventory, int>("m_width");
        private static readonly AccessTools.FieldRef<Inventory, int> InvHeight = AccessTools.FieldRefAccess<Inventory, int>("m_height");

        private ZNetView _nview;
        private Container _container;
        private Inventory _inventory;

        internal Container Container { get { return _container; } }
        internal ZNetView NView { get { return _nview; } }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _container = GetComponent<Container>();

            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }

            // Writing only when state is 0 keeps an already initialised chest from being
            // overwritten, and only the owner writes so that a single client fills the ZDO.
            if (Pending != null && !PendingConsumed && _nview.IsOwner() && zdo.GetInt(KeyState, 0) == 0)
            {
                Write(zdo, Pending);
                PendingConsumed = true;
            }
        }

        /// <summary>
        /// Seconds between an empty-chest check and the actual dissolve; Vanish re-checks the
        /// conditions when it fires.
        /// </summary>
        private const float VanishDelay = 1.5f;

        /// <summary>
        /// Runs after Awake, so any pending data has been written before the size and vanish checks
        /// read it.
        /// </summary>
        private void Start()
        {
            if (_container == null || _nview == null || _nview.GetZDO() == null)
            {
                return;
            }

            _inventory = _container.GetInventory();
            if (_inventory == null)
            {
                return;
            }

            // Registration only happens once the inventory exists, so Of returns null for a chest
            // whose Start bailed out.
            ByInventory[_inventory] = this;
            ApplySize();
            OnContentChanged();
        }

        /// <summary>
        /// Keeps the inventory grid in step with the saved size and arms or disarms the delayed
        /// Vanish.
        /// </summary>
        internal void OnContentChanged()
        {
            if (_inventory == null)
            {
                return;
            }

            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }

            int width = zdo.GetInt(KeyWidth, 0);
            int height = zdo.GetInt(KeyHeight, 0);
            // Resizes only when a valid saved size (both values positive) differs from the current
            // grid; a zero width or height leaves the grid as it is.
            if (width > 0 && height > 0 && (width != _inventory.GetWidth() || height != _inventory.GetHeight()))
            {
                ApplySize();
            }

            // Any change that breaks the vanish conditions, such as an item added or the chest
            // opened, cancels a dissolve that is already scheduled.
            if (!ShouldVanish(zdo))
            {
                CancelInvoke(nameof(Vanish));
                return;
            }

            // Leaves a scheduled Vanish alone, so repeated calls do not keep pushing its 1.5
            // second delay back.
            if (!IsInvoking(nameof(Vanish)))
            {
                Invoke(nameof(Vanish), VanishDelay);
            }
        }

        /// <summary>
        /// True only for the owner of an unused, empty chest whose state is Done or unset; a chest
        /// that is Waiting or Running never vanishes.
        /// </summary>
        private bool ShouldVanish(ZDO zdo)
        {
            int state = zdo.GetInt(KeyState, 0);
            return (state == StateDone || state == 0) && _inventory.NrOfItems() == 0 && !_container.IsInUse() && _nview.IsOwner();
        }

        /// <summary>
        /// Fires from Invoke; the conditions are checked again because the chest may have been
        /// filled or opened during the delay.
        /// </summary>
        private void Vanish()
        {
            ZDO zdo = Zdo;
            if (zdo == null || _inventory == null || !ShouldVanish(zdo))
            {
                return;
            }

            Piece piece = GetComponent<Piece>();
            WearNTear piecesWear = GetComponent<WearNTear>();
            // Plays the WearNTear destroyed effect when one exists, otherwise the Piece's place
            // effect, and plays nothing when neither component is present.
            if (piecesWear != null && piecesWear.m_destroyedEffect != null)
            {
                piecesWear.m_destroyedEffect.Create(transform.position, transform.rotation, null, 1f);
            }
            else if (piece != null)
            {
                piece.m_placeEffect.Create(transform.position, transform.rotation, null, 1f);
            }

            Plugin.Debug("Coffre du rituel vidé : il se dissout.");
            // Destroying through ZNetScene removes the networked object rather than only the local
            // GameObject.
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Unregisters the inventory so Of stops returning this chest.
        /// </summary>
        private void OnDestroy()
        {
            if (_inventory != null)
            {
                ByInventory.Remove(_inventory);
            }
        }

        internal static bool AnyLoaded { get { return ByInventory.Count > 0; } }

        /// <summary>
        /// Returns null at once when no chest is loaded, so the common lookup costs almost nothing.
        /// </summary>
        internal static RitualChest Of(Inventory inventory)
        {
            if (ByInventory.Count == 0)
            {
                return null;
            }

            RitualChest chest;
            // The chest != null check uses Unity's overloaded equality, which also rejects a chest
            // whose object has been destroyed but is still in the map.
            return inventory != null && ByInventory.TryGetValue(inventory, out chest) && chest != null ? chest : null;
        }

        /// <summary>
        /// Null when the view is missing or invalid; every ZDO-backed member below goes through
        /// this.
        /// </summary>
        internal ZDO Zdo
        {
            get
            {
                if (_nview == null || !_nview.IsValid())
                {
                    return null;
                }

                return _nview.GetZDO();
            }
        }

        internal int State
        {
            get
            {
                ZDO zdo = Zdo;
                return zdo != null ? zdo.GetInt(KeyState, 0) : 0;
            }
        }

        /// <summary>
        /// Writes the state; entering Running also stamps the current game time under KeyStarted,
        /// which IsStaleRun later reads.
        /// </summary>
        internal void SetState(int state)
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }

            // Claims ownership before writing, so the write happens on the owning client.
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            zdo.Set(KeyState, state);
            if (state == StateRunning && ZNet.instance != null)
            {
                zdo.Set(KeyStarted, (float)ZNet.instance.GetTimeSeconds());
            }
        }

        /// <summary>
        /// True only while Running with more than 60 seconds elapsed, e.g. started at 100.0 and now
        /// 161.0 gives 61 &gt; 60, so stale; an unset start reads as 0.
        /// </summary>
        internal bool IsStaleRun()
        {
            ZDO zdo = Zdo;
            if (zdo == null || State != StateRunning || ZNet.instance == null)
            {
                return false;
            }

            return ZNet.instance.GetTimeSeconds() - zdo.GetFloat(KeyStarted, 0f) > StaleRunSeconds;
        }

        internal string Target
        {
            get
            {
                ZDO zdo = Zdo;
                return zdo != null ? zdo.GetString(KeyTarget, string.Empty) : string.Empty;
            }
        }

        /// <summary>
        /// uint.MaxValue as the starting revision makes the first read parse the ZDO string.
        /// </summary>
        private uint _cachedRevision = uint.MaxValue;
        private readonly Dictionary<string, int> _required = new Dictionary<string, int>();

        internal Dictionary<string, int> Required
        {
            get
            {
                ZDO zdo = Zdo;
                if (zdo == null)
                {
                    return _required;
                }

                // Re-parses only when the ZDO's DataRevision changes; the same dictionary instance
                // is refilled and returned, and when the ZDO is null the last cached contents come
                // back.
                if (zdo.DataRevision != _cachedRevision)
                {
                    _cachedRevision = zdo.DataRevision;
                    _required.Clear();
                    foreach (KeyValuePair<string, int> pair in ParseRequired(zdo.GetString(KeyRequired, string.Empty)))
                    {
                        _required[pair.Key] = pair.Value;
                    }
                }

                return _required;
            }
        }

        /// <summary>
        /// Parses a fresh list on every read; nothing is cached here.
        /// </summary>
        internal List<PieceRecord> Pieces
        {
            get
            {
                ZDO zdo = Zdo;
                return zdo == null ? new List<PieceRecord>() : ParsePieces(zdo.GetString(KeyPieces, string.Empty));
            }
        }

        /// <summary>
        /// Static variant that copies a valid saved size onto the Container's m_width and m_height
        /// only; it does not touch an existing Inventory.
        /// </summary>
        internal static void ApplySavedSize(Container container)
        {
            if (container == null || container.GetComponent<RitualChest>() == null)
            {
                return;
            }

            ZNetView nview = container.GetComponent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }

            int width = zdo.GetInt(KeyWidth, 0);
            int height = zdo.GetInt(KeyHeight, 0);
            if (width > 0 && height > 0)
            {
                container.m_width = width;
                container.m_height = height;
            }
        }

        /// <summary>
        /// Applies the saved size to both the Container and its live Inventory; sizes that are not
        /// positive are ignored.
        /// </summary>
        private void ApplySize()
        {
            ZDO zdo = Zdo;
            if (zdo == null || _inventory == null)
            {
                return;
            }

            int width = zdo.GetInt(KeyWidth, 0);
            int height = zdo.GetInt(KeyHeight, 0);
            if (width <= 0 || height <= 0)
            {
                return;
            }

            _container.m_width = width;
            _container.m_height = height;
            // The Inventory fields are private and are written through the Harmony FieldRefs.
            InvWidth(_inventory) = width;
            InvHeight(_inventory) = height;
        }

        /// <summary>
        /// Stores the size chosen by SizeFor in the ZDO and applies it at once.
        /// </summary>
        internal void Resize(int slots)
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }

            int width;
            int height;
            SizeFor(slots, out width, out height);
            zdo.Set(KeyWidth, width);
            zdo.Set(KeyHeight, height);
            ApplySize();
        }

        /// <summary>
        /// Picks a grid for the slot count, at most MaxWidth wide. For 10 slots it starts at 8x2
        /// with 6 empty slots; the loop then tries 7x2 (4 empty), 6x2 (2 empty) and 5x2 (0 empty),
        /// and stops there with a 5x2 grid.
        /// </summary>
        internal static void SizeFor(int slots, out int width, out int height)
        {
            // Zero or negative slot counts become one slot, so the result is at least 1x1.
            slots = Mathf.Max(1, slots);
            width = Mathf.Min(MaxWidth, slots);
            height = Mathf.CeilToInt((float)slots / width);

            int bestWaste = width * height - slots;
            // Narrower grids are tried to reduce empty slots, without letting the grid grow much taller than wide.
            int preferredRows = Mathf.Max(MaxHeight, height);
            // A narrower width is kept only if it wastes fewer slots, is at most two rows taller
            // than it is wide, and stays within max(MaxHeight, starting height); the loop ends as
            // soon as no slot is wasted.
            for (int candidateWidth = width - 1; candidateWidth >= 1 && bestWaste > 0; candidateWidth--)
            {
                int candidateHeight = Mathf.CeilToInt((float)slots / candidateWidth);
                int waste = candidateWidth * candidateHeight - slots;
                if (waste < bestWaste && candidateHeight <= candidateWidth + 2 && candidateHeight <= preferredRows)
                {
                    bestWaste = waste;
                    width = candidateWidth;
                    height = candidateHeight;
                }
            }
        }


        /// <summary>
        /// While set, Remaining allows unlimited amounts of every item.
        /// </summary>
        internal static bool Filling;

        /// <summary>
        /// How many more of this item the chest accepts: 0 when Done, unlimited outside Waiting and
        /// Running or while Filling, otherwise required minus held for the first matching
        /// requirement (never below 0), and 0 for items that are not required.
        /// </summary>
        internal int Remaining(ItemDrop.ItemData item)
        {
            if (Filling)
            {
                return int.MaxValue;
            }

            int state = State;
            if (state == StateDone)
            {
                return 0;
            }

            if (state != StateWaiting && state != StateRunning)
            {
                return int.MaxValue;
            }

            if (item == null || item.m_shared == null)
            {
                return 0;
            }

            // Requirements are keyed by prefab name, but inventory counts use the shared item
            // name, so each key is resolved through ObjectDB first.
            foreach (KeyValuePair<string, int> pair in Required)
            {
                string shared = SharedName(pair.Key);
                if (shared != null && shared == item.m_shared.m_name)
                {
                    int have = _inventory != null ? _inventory.CountItems(shared) : 0;
                    return Mathf.Max(0, pair.Value - have);
                }
            }

            return 0;
        }

        /// <summary>
        /// True when every resolvable requirement is met; an empty requirement list therefore
        /// counts as complete, and entries whose prefab cannot be resolved are skipped.
        /// </summary>
        internal bool IsComplete()
        {
            if (_inventory == null)
            {
                return false;
            }

            foreach (KeyValuePair<string, int> pair in Required)
            {
                string shared = SharedName(pair.Key);
                if (shared != null && _inventory.CountItems(shared) < pair.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Null when ObjectDB is not ready or the prefab has no ItemDrop.
        /// </summary>
        internal static string SharedName(string itemPrefab)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemPrefab) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        private string _hoverText = string.Empty;
        private uint _hoverRevision = uint.MaxValue;

        /// <summary>
        /// Rebuilt only when the ZDO's DataRevision changes; otherwise the cached string is
        /// returned.
        /// </summary>
        internal string HoverText()
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return string.Empty;
            }

            // Inventory changes that leave the ZDO's DataRevision unchanged do not refresh the
            // cached text.
            if (zdo.DataRevision == _hoverRevision)
            {
                return _hoverText;
            }

            _hoverRevision = zdo.DataRevision;
            _hoverText = BuildHoverText();
            return _hoverText;
        }

        /// <summary>
        /// Returns empty for an unset state; Done shows a take-it hint, while Waiting and Running
        /// list each requirement as held/needed, with held capped at needed and coloured by whether
        /// it is met.
        /// </summary>
        private string BuildHoverText()
        {
            int state = State;
            if (state != StateWaiting && state != StateRunning && state != StateDone)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();

            if (state == StateDone)
            {
                builder.Append('\n').Append(Lang.Get("hover_done"));
                builder.Append("\n<size=85%><color=#C9BFA9>").Append(Lang.Get("hover_take")).Append("</color></size>");
            }
            else
            {
                RoofFamily family = RoofFamilies.Get(Target);
                if (family != null)
                {
                    builder.Append('\n').Append(Lang.Format("target_set", "<color=#9BE07A>" + family.DisplayName + "</color>"));
                }

                builder.Append("\n<color=#F2B855>").Append(Lang.Get("hover_needed")).Append("</color>");
                bool all = true;
                foreach (KeyValuePair<string, int> pair in Required)
                {
                    string shared = SharedName(pair.Key);
                    int have = shared != null && _inventory != null ? _inventory.CountItems(shared) : 0;
                    bool satisfied = have >= pair.Value;
                    all &= satisfied;
                    builder.Append("\n  <color=").Append(satisfied ? "#9BE07A" : "#E05A4A").Append('>')
                           .Append("• ").Append(Lang.Game(shared ?? pair.Key)).Append("  ")
                           .Append(Mathf.Min(have, pair.Value)).Append(" / ").Append(pair.Value).Append("</color>");
                }
                // The ready line appears only while Waiting, after every listed requirement is
                // met.
                if (all && state == StateWaiting)
                {
                    builder.Append('\n').Append(Lang.Get("hover_ready"));
                }
            }

            builder.Append("\n<size=80%><color=#9A9387>").Append(Lang.Get("hover_ephemeral")).Append(' ').Append(Lang.Get("hover_noloot")).Append("</color></size>");
            return builder.ToString();
        }

        /// <summary>
        /// Serialises ritual data into the ZDO: pieces as semicolon-separated entries of eight
        /// pipe-separated fields, and requirements as prefab:count pairs.
        /// </summary>
        private static void Write(ZDO zdo, RitualData data)
        {
            StringBuilder pieces = new StringBuilder();
            foreach (PieceRecord piece in data.Pieces)
            {
                if (pieces.Length > 0)
                {
                    pieces.Append(';');
                }
                // The field order here (prefab, position x y z, rotation x y z w) is exactly what
                // ParsePieces reads back.
                pieces.Append(piece.Prefab).Append('|')
                      .Append(FormatFloat(piece.Position.x)).Append('|').Append(FormatFloat(piece.Position.y)).Append('|').Append(FormatFloat(piece.Position.z)).Append('|')
                      .Append(FormatFloat(piece.Rotation.x)).Append('|').Append(FormatFloat(piece.Rotation.y)).Append('|').Append(FormatFloat(piece.Rotation.z)).Append('|').Append(FormatFloat(piece.Rotation.w));
            }

            StringBuilder required = new StringBuilder();
            foreach (KeyValuePair<string, int> pair in data.Required)
            {
                if (required.Length > 0)
                {
                    required.Append(';');
                }
                required.Append(pair.Key).Append(':').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }

            zdo.Set(KeyTarget, data.Target ?? string.Empty);
            zdo.Set(KeyPieces, pieces.ToString());
            zdo.Set(KeyRequired, required.ToString());
            zdo.Set(KeyWidth, data.Width);
            zdo.Set(KeyHeight, data.Height);
            // The state is set to Waiting last, after all the data keys are present.
            zdo.Set(KeyState, StateWaiting);

            Plugin.Debug("Coffre du rituel : " + data.Pieces.Count + " pièce(s), ressources " + required + ", grille " + data.Width + "x" + data.Height);
        }

        /// <summary>
        /// Clears only the piece list; target, requirements, size and state stay as they are.
        /// </summary>
        internal void ClearPieces()
        {
            ZDO zdo = Zdo;
            if (zdo != null)
            {
                zdo.Set(KeyPieces, string.Empty);
            }
        }

        /// <summary>
        /// The round-trip "R" format with the invariant culture lets ParseFloat read back the same
        /// value whatever the client's locale is.
        /// </summary>
        private static string FormatFloat(float v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        private static float ParseFloat(string s)
        {
            float value;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        /// <summary>
        /// Builds PieceRecords from the string Write produced; fields that do not parse become 0.
        /// </summary>
        private static List<PieceRecord> ParsePieces(string text)
        {
            List<PieceRecord> pieces = new List<PieceRecord>();
            if (string.IsNullOrEmpty(text))
            {
                return pieces;
            }

            foreach (string entry in text.Split(';'))
            {
                string[] fields = entry.Split('|');
                // Entries that do not have exactly eight fields, including an empty entry, are
                // dropped without an error.
                if (fields.Length != 8)
                {
                    continue;
                }
                pieces.Add(new PieceRecord
                {
                    Prefab = fields[0],
                    Position = new Vector3(ParseFloat(fields[1]), ParseFloat(fields[2]), ParseFloat(fields[3])),
                    Rotation = new Quaternion(ParseFloat(fields[4]), ParseFloat(fields[5]), ParseFloat(fields[6]), ParseFloat(fields[7]))
                });
            }

            return pieces;
        }

        /// <summary>
        /// Parses prefab:count pairs; entries with a missing key or a count that is not an integer
        /// are skipped, and a repeated prefab keeps the last count.
        /// </summary>
        private static Dictionary<string, int> ParseRequired(string text)
        {
            Dictionary<string, int> required = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(text))
            {
                return required;
            }

            foreach (string entry in text.Split(';'))
            {
                // Splitting at the last colon keeps any colon in the key itself, e.g. "a:b:3"
                // gives key "a:b" with count 3.
                int colon = entry.LastIndexOf(':');
                int value;
                if (colon > 0 && int.TryParse(entry.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    required[entry.Substring(0, colon)] = value;
                }
            }

            return required;
        }
    }
}
