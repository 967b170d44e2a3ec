using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Le rituel : une Rune de foudre utilisée sur le coffre plein fait gronder le tonnerre, puis
    /// la foudre reconstruit le toit pièce par pièce dans la nouvelle famille. Le coffre garde
    /// ensuite les ressources de l'ancien toit.
    /// </summary>
    internal static class Ritual
    {
        /// <summary>
        /// Pause between two waves of the rebuild.
        /// </summary>
        private const float StepDelay = 0.15f;

        /// <summary>
        /// A recorded piece still stands when one of that prefab is within this distance of its
        /// recorded place; colliders are searched a little wider, as a piece's origin may lie at
        /// the edge of its collider.
        /// </summary>
        private const float PlaceTolerance = 0.05f;
        private const float SearchRadius = 1f;

        private static readonly Collider[] Hits = new Collider[64];

        /// <summary>
        /// False when the chest has no job or a finished one, so the rune is used as usual. Every
        /// refusal is told to the user and returns true, keeping the rune.
        /// </summary>
        internal static bool TryStart(RitualChest ritual, Humanoid user, ItemDrop.ItemData item)
        {
            int state = ritual.State;
            if (state != RitualChest.StateWaiting && state != RitualChest.StateRunning)
            {
                return false;
            }

            // A run that has lasted too long is taken as lost and may start again.
            if (state == RitualChest.StateRunning && !ritual.IsStaleRun())
            {
                Tell(user, Lang.Get("ritual_running"));
                return true;
            }

            if (ritual.Container.IsInUse())
            {
                Tell(user, Lang.Get("ritual_busy"));
                return true;
            }

            if (!ritual.IsComplete())
            {
                Tell(user, Lang.Get("ritual_incomplete"));
                return true;
            }

            RoofFamily target = RoofFamilies.Get(ritual.Target);
            List<Piece> found = target != null ? Standing(ritual.Pieces) : new List<Piece>();
            if (found.Count == 0)
            {
                Tell(user, Lang.Get("ritual_nothing"));
                return true;
            }

            user.GetInventory().RemoveItem(item, 1);
            ritual.SetState(RitualChest.StateRunning);
            float delay = Lightning.ThunderDelay();

            // The bolt falls on the top centre of the pieces found.
            Bounds bounds = Selection.WorldBounds(found[0]);
            foreach (Piece piece in found)
            {
                bounds.Encapsulate(Selection.WorldBounds(piece));
            }
            Vector3 strike = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);

            Lightning.StartRite(ritual.NView, strike, delay);
            Plugin.Instance.StartCoroutine(Rebuild(ritual, user, target, found, strike, delay));
            return true;
        }

        /// <summary>
        /// The recorded pieces that still stand: same prefab, at the recorded place.
        /// </summary>
        private static List<Piece> Standing(List<PieceRecord> records)
        {
            List<Piece> found = new List<Piece>();
            foreach (PieceRecord record in records)
            {
                int count = Physics.OverlapSphereNonAlloc(record.Position, SearchRadius, Hits, Selection.PieceMask,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Piece piece = Hits[i] != null ? Hits[i].GetComponentInParent<Piece>() : null;
                    if (piece != null && !found.Contains(piece) &&
                        Utils.GetPrefabName(piece.gameObject) == record.Prefab &&
                        (piece.transform.position - record.Position).sqrMagnitude <= PlaceTolerance * PlaceTolerance)
                    {
                        found.Add(piece);
                        break;
                    }
                }
            }
            return found;
        }

        private static IEnumerator Rebuild(RitualChest ritual, Humanoid user, RoofFamily target, List<Piece> found,
            Vector3 strike, float delay)
        {
            yield return new WaitForSeconds(delay);

            HashSet<Piece> left = new HashSet<Piece>(found);
            List<Piece> wave = new List<Piece>();
            List<Piece> next = new List<Piece>();
            List<Piece> neighbours = new List<Piece>();
            Dictionary<string, int> spent = new Dictionary<string, int>();
            Dictionary<string, int> recovered = new Dictionary<string, int>();
            int rebuilt = 0;

            while (true)
            {
                left.RemoveWhere(p => p == null);
                if (wave.Count == 0)
                {
                    // A new start where the contact cascade stops: the piece nearest the strike.
                    Piece start = Nearest(left, strike);
                    if (start == null)
                    {
                        break;
                    }
                    left.Remove(start);
                    wave.Add(start);
                }

                next.Clear();
                foreach (Piece piece in wave)
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    // Neighbours are read before the piece is replaced, while its colliders stand.
                    RoofFamily family;
                    string shape;
                    RoofFamilies.Identify(piece, out family, out shape);
                    Selection.Neighbours(piece, family, neighbours, left);
                    foreach (Piece neighbour in neighbours)
                    {
                        if (left.Remove(neighbour))
                        {
                            next.Add(neighbour);
                        }
                    }
                    if (Replace(piece, target, spent, recovered))
                    {
                        rebuilt++;
                    }
                }

                List<Piece> done = wave;
                wave = next;
                next = done;
                yield return new WaitForSeconds(StepDelay);
            }

            if (ritual == null)
            {
                yield break;
            }
            Refill(ritual, spent, recovered);
            ritual.ClearPieces();
            ritual.SetState(RitualChest.StateDone);
            Tell(user, Lang.Format("ritual_done", rebuilt));
        }

        private static Piece Nearest(HashSet<Piece> pieces, Vector3 point)
        {
            Piece best = null;
            float bestDistance = float.MaxValue;
            foreach (Piece piece in pieces)
            {
                float distance = (piece.transform.position - point).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = piece;
                }
            }
            return best;
        }

        /// <summary>
        /// Swaps the piece for its equivalent in the target family, at the same place, with the
        /// same creator. The new piece's cost is counted as spent, the old one's recoverable
        /// materials as recovered.
        /// </summary>
        private static bool Replace(Piece old, RoofFamily target, Dictionary<string, int> spent, Dictionary<string, int> recovered)
        {
            GameObject prefab = RoofFamilies.Equivalent(old, target);
            if (prefab == null)
            {
                return false;
            }

            Transform t = old.transform;
            GameObject made = Object.Instantiate(prefab, t.position, t.rotation);
            Piece piece = made.GetComponent<Piece>();
            if (piece != null)
            {
                piece.SetCreator(old.GetCreator());
                Add(spent, piece.m_resources, false);
            }
            made.AddComponent<FlashFade>();

            Add(recovered, old.m_resources, true);
            ZNetScene.instance.Destroy(old.gameObject);
            return true;
        }

        private static void Add(Dictionary<string, int> totals, Piece.Requirement[] resources, bool recoverOnly)
        {
            if (resources == null)
            {
                return;
            }
            foreach (Piece.Requirement r in resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0 || (recoverOnly && !r.m_recover))
                {
                    continue;
                }
                string id = r.m_resItem.gameObject.name;
                int total;
                totals.TryGetValue(id, out total);
                totals[id] = total + r.m_amount;
            }
        }

        /// <summary>
        /// The chest gives up what the new pieces cost and takes the old pieces' materials, its
        /// grid resized to what it then holds.
        /// </summary>
        private static void Refill(RitualChest ritual, Dictionary<string, int> spent, Dictionary<string, int> recovered)
        {
            Inventory inventory = ritual.Container.GetInventory();
            RitualChest.Filling = true;
            try
            {
                foreach (KeyValuePair<string, int> pair in spent)
                {
                    string shared = RitualChest.SharedName(pair.Key);
                    if (shared != null)
                    {
                        inventory.RemoveItem(shared, pair.Value);
                    }
                }

                // What is left is taken out and put back once the grid has its new size.
                List<ItemDrop.ItemData> kept = new List<ItemDrop.ItemData>(inventory.GetAllItems());
                int slots = kept.Count;
                foreach (KeyValuePair<string, int> pair in recovered)
                {
                    slots += Mathf.CeilToInt(pair.Value / (float)StackSize(pair.Key));
                }
                foreach (ItemDrop.ItemData item in kept)
                {
                    inventory.RemoveItem(item);
                }
                ritual.Resize(slots);
                foreach (ItemDrop.ItemData item in kept)
                {
                    inventory.AddItem(item);
                }

                foreach (KeyValuePair<string, int> pair in recovered)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                    if (prefab == null)
                    {
                        continue;
                    }
                    int stack = StackSize(pair.Key);
                    for (int amount = pair.Value; amount > 0; amount -= stack)
                    {
                        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                        item.m_stack = Mathf.Min(stack, amount);
                        item.m_dropPrefab = prefab;
                        inventory.AddItem(item);
                    }
                }
            }
            finally
            {
                RitualChest.Filling = false;
            }
        }

        private static int StackSize(string itemPrefab)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemPrefab) : null;
            return prefab != null ? Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize) : 1;
        }

        private static void Tell(Humanoid user, string text)
        {
            Player player = user as Player;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }
    }
}
