/*
 * Groups the hammer's roof pieces into families of the same style that differ only in angle, so a
 * placed roof piece can be traded for the same shape in another family. Build scans the Hammer
 * piece table and fills four shared lookups: the ordered family list, families by key, and the
 * family and shape of each prefab name. EnsureBuilt runs Build again whenever ObjectDB.instance
 * changes, at most once per second of real time, and retries until a build finds at least one
 * family. Identify maps a piece instance to its family and shape through a bounded cache, and
 * Equivalent uses that to pick the matching prefab in a target family.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace EasyRoofing
{
    // A roof family is a set of pieces differing only by angle.
    internal sealed class RoofFamily
    {
        /// <summary>
        /// Prefab name up to and including the "roof" token, as split in Build; it is also the
        /// fallback display name.
        /// </summary>
        internal string Key;
        internal string DisplayName;
        internal Sprite Icon;
        /// <summary>
        /// Picked by BaseRank in Build; DisplayName and Icon are taken from it.
        /// </summary>
        internal Piece BasePiece;

        // Angle suffix, "" being the straight base piece.
        internal readonly Dictionary<string, GameObject> Shapes = new Dictionary<string, GameObject>();

        /// <summary>
        /// Returns null when this family has no piece of that shape, so callers must handle a
        /// missing angle.
        /// </summary>
        internal GameObject GetShape(string shape)
        {
            GameObject prefab;
            return Shapes.TryGetValue(shape, out prefab) ? prefab : null;
        }
    }

    internal static class RoofFamilies
    {
        /// <summary>
        /// Kept in the order families are first met in the hammer table; ByKey indexes the same
        /// objects.
        /// </summary>
        private static readonly List<RoofFamily> Families = new List<RoofFamily>();
        private static readonly Dictionary<string, RoofFamily> ByKey = new Dictionary<string, RoofFamily>();
        /// <summary>
        /// Filled together with FamilyOfPrefab in Build, so a key found in FamilyOfPrefab is always
        /// present here too.
        /// </summary>
        private static readonly Dictionary<string, string> ShapeOfPrefab = new Dictionary<string, string>();
        private static readonly Dictionary<string, RoofFamily> FamilyOfPrefab = new Dictionary<string, RoofFamily>();
        /// <summary>
        /// Strips an angle and everything after it, e.g. "Wood roof 26°" becomes "Wood roof".
        /// </summary>
        private static readonly Regex AngleSuffix = new Regex(@"\s*\d+\s*°.*$");

        internal static List<RoofFamily> All
        {
            get
            {
                EnsureBuilt();
                return Families;
            }
        }

        internal static RoofFamily Get(string key)
        {
            EnsureBuilt();
            RoofFamily family;
            // A null key yields null instead of throwing in the dictionary lookup.
            return key != null && ByKey.TryGetValue(key, out family) ? family : null;
        }

        /// <summary>
        /// The ObjectDB the lookups were built from; a different instance makes EnsureBuilt
        /// rebuild.
        /// </summary>
        private static ObjectDB _builtFor;


        internal static bool Identify(Piece piece, out RoofFamily family, out string shape)
        {
            family = null;
            shape = null;
            if (piece == null)
            {
                return false;
            }

            EnsureBuilt();

            int id = piece.GetInstanceID();
            Identity identity;
            if (!PieceCache.TryGetValue(id, out identity))
            {
                // The cache is emptied all at once instead of evicting entries, which bounds it at
                // PieceCacheMax ids.
                if (PieceCache.Count >= PieceCacheMax)
                {
                    PieceCache.Clear();
                }

                string prefab = Utils.GetPrefabName(piece.gameObject);
                RoofFamily found;
                // Misses are cached too, so non-roof pieces are not looked up by prefab name
                // again.
                identity = FamilyOfPrefab.TryGetValue(prefab, out found) ? new Identity(found, ShapeOfPrefab[prefab]) : new Identity(null, null);
                PieceCache[id] = identity;
            }

            family = identity.Family;
            shape = identity.Shape;
            return family != null;
        }

        internal static GameObject Equivalent(Piece piece, RoofFamily target)
        {
            RoofFamily from;
            string shape;
            // E.g. a piece of shape "_45" gives target's "_45" prefab, or null if the piece is not
            // a roof or the target lacks that shape.
            return target != null && Identify(piece, out from, out shape) ? target.GetShape(shape) : null;
        }

        private const int PieceCacheMax = 16384;
        private static float _nextAttempt;
        private readonly struct Identity
        {
            internal readonly RoofFamily Family;
            internal readonly string Shape;
            internal Identity(RoofFamily family, string shape)
            {
                Family = family;
                Shape = shape;
            }
        }

        /// <summary>
        /// Keyed by Unity instance id; cleared on each rebuild attempt, since the cached identities
        /// refer to the old families.
        /// </summary>
        private static readonly Dictionary<int, Identity> PieceCache = new Dictionary<int, Identity>();

        private static void EnsureBuilt()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db == _builtFor)
            {
                return;
            }
            if (Time.realtimeSinceStartup < _nextAttempt)
            {
                return;
            }
            // Set before Build, so a failing build is retried at most once per second instead of
            // on every call.
            _nextAttempt = Time.realtimeSinceStartup + 1f;

            PieceCache.Clear();
            if (Build(db))
            {
                _builtFor = db;
            }
        }

        private static bool Build(ObjectDB db)
        {
            Families.Clear();
            ByKey.Clear();
            ShapeOfPrefab.Clear();
            FamilyOfPrefab.Clear();

            GameObject hammer = db.GetItemPrefab("Hammer");
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            // Returns false without building anything, which leaves _builtFor unset so a later
            // attempt retries.
            if (table == null || table.m_pieces == null || table.m_pieces.Count == 0)
            {
                return false;
            }

            foreach (GameObject entry in table.m_pieces)
            {
                if (entry == null)
                {
                    continue;
                }

                Piece piece = entry.GetComponent<Piece>();
                // Only pieces with a WearNTear component are considered.
                if (piece == null || entry.GetComponent<WearNTear>() == null)
                {
                    continue;
                }

                string prefab = entry.name;
                string lower = prefab.ToLowerInvariant();
                int roofAt = lower.IndexOf("roof");
                // Names containing "wall" are excluded even if they contain "roof".
                if (roofAt < 0 || lower.Contains("wall"))
                {
                    continue;
                }

                // The name up to the end of the "roof" token is the family key, the rest is the shape.
                string key = prefab.Substring(0, roofAt + 4);
                // E.g. "wood_roof_45": "roof" starts at 5, so the key is "wood_roof" and the shape
                // is "_45"; "wood_roof" itself gives the shape "".
                string shape = prefab.Substring(roofAt + 4);

                RoofFamily family;
                if (!ByKey.TryGetValue(key, out family))
                {
                    family = new RoofFamily { Key = key };
                    ByKey[key] = family;
                    Families.Add(family);
                }

                if (family.Shapes.ContainsKey(shape))
                {
                    // The first prefab with a given shape wins; a later duplicate is not recorded,
                    // so Identify reports it as no family.
                    continue;
                }

                family.Shapes[shape] = entry;
                ShapeOfPrefab[prefab] = shape;
                FamilyOfPrefab[prefab] = family;

                // The straight piece is preferred as base, then the exact "_45" shape, then any other.
                if (family.BasePiece == null || BaseRank(shape) < BaseRank(ShapeOfPrefab[family.BasePiece.gameObject.name]))
                {
                    family.BasePiece = piece;
                }
            }

            foreach (RoofFamily family in Families)
            {
                // Name of the base piece, without its angle suffix.
                Piece basePiece = family.BasePiece;
                // Without a base piece the key is used as the name and the icon stays null.
                string name = basePiece != null ? Lang.Game(basePiece.m_name) : family.Key;
                name = AngleSuffix.Replace(name, string.Empty).Trim();
                // If stripping the angle leaves nothing, the key is used instead.
                family.DisplayName = name.Length > 0 ? name : family.Key;
                family.Icon = basePiece != null ? basePiece.m_icon : null;
            }

            // Also logs when no family was found.
            if (Plugin.FullLogs || Families.Count == 0)
            {
                StringBuilder info = new StringBuilder("Familles de toits détectées :");
                foreach (RoofFamily family in Families)
                {
                    info.Append("\n  ").Append(family.Key).Append(" (").Append(family.DisplayName).Append(") : ");
                    foreach (string shape in family.Shapes.Keys)
                    {
                        info.Append(shape.Length == 0 ? "<base>" : shape).Append(' ');
                    }
                }
                Plugin.Log.LogInfo(info.ToString());
            }

            // A table with no roof pieces counts as a failure, so EnsureBuilt keeps retrying.
            return Families.Count > 0;
        }

        /// <summary>
        /// Lower ranks are preferred: the straight "" is 0, "_45" is 1 and any other shape is 2; on
        /// a tie the piece met first stays the base.
        /// </summary>
        private static int BaseRank(string shape)
        {
            if (shape.Length == 0)
            {
                return 0;
            }
            return shape == "_45" ? 1 : 2;
        }
    }
}
