using System.Collections.Generic;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Geste de sélection propre au marteau du couvreur : viser, puis faire glisser
    /// une brosse sur un groupe de tuiles, la jointure se faisant par CONTACT
    /// physique (collider ou point de construction partagé), pas par alignement.
    /// </summary>
    internal static class Selection
    {
        /// <summary>
        /// Snap points count as shared when they are within 0.12 of each other. This value also
        /// pads the search box in Neighbours.
        /// </summary>
        private const float SnapTolerance = 0.12f;

        /// <summary>
        /// Shared buffers make this class non-reentrant: Brush, Neighbours and AimPoint overwrite
        /// them, so no count may be held across calls. Overlaps beyond 512 colliders, or rays
        /// beyond 32 hits, are dropped.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[512];
        private static readonly RaycastHit[] RayHits = new RaycastHit[32];
        private static readonly List<Transform> SnapA = new List<Transform>();
        private static readonly List<Transform> SnapB = new List<Transform>();
        private static readonly HashSet<Piece> Found = new HashSet<Piece>();
        private static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly List<Collider> BoundsColliders = new List<Collider>();
        private static int _pieceMask;
        private static int _aimMask;

        /// <summary>Masque de visée : construction + terrain, pour ancrer la brosse
        /// à une hauteur plausible quand on vise dans le vide.</summary>
        internal static int AimMask
        {
            get
            {
                // Zero means not computed yet. If none of the layers exist, the mask is recomputed
                // on every read.
                if (_aimMask == 0)
                {
                    _aimMask = PieceMask | LayerMask.GetMask("terrain");
                }
                return _aimMask;
            }
        }

        /// <summary>Masque des couches de pièces, calculé une fois.</summary>
        internal static int PieceMask
        {
            get
            {
                if (_pieceMask == 0)
                {
                    _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default",
                        "static_solid", "Default_small", "vehicle");
                }
                return _pieceMask;
            }
        }

        /// <summary>Respecte le réglage joueur : ses pièces uniquement
        /// (OnlyOwnPieces) et, dans une zone protégée, les seules pièces que le
        /// joueur peut modifier.</summary>
        internal static bool CanModify(Piece piece)
        {
            Player player = Player.m_localPlayer;
            if (piece == null || player == null)
            {
                return false;
            }
            if (Plugin.OnlyOwnPieces.Value && piece.GetCreator() != player.GetPlayerID())
            {
                return false;
            }
            return PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
        }

        /// <summary>Point visé — pièces alentour ET terrain : une brosse posée dans
        /// le vide s'ancre donc au sol visé.</summary>
        internal static bool AimPoint(float range, out Vector3 point)
        {
            point = Vector3.zero;
            GameCamera cam = GameCamera.instance;
            Player player = Player.m_localPlayer;
            if (cam == null || player == null)
            {
                return false;
            }
            Transform t = cam.transform;
            // Tableau de résultats réutilisé : pas d'allocation par tick de visée.
            int count = Physics.RaycastNonAlloc(t.position, t.forward, RayHits, range,
                AimMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = RayHits[i];
                // The player's own colliders are skipped so the aim passes through the character.
                if (hit.collider == null || hit.collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }
                if (hit.distance < best)
                {
                    best = hit.distance;
                    point = hit.point;
                    found = true;
                }
            }
            // When false, point is Vector3.zero.
            return found;
        }

        /// <summary>Pièces de toit (n'importe quelle famille) dans la brosse, non
        /// allouant.</summary>
        internal static void Brush(Vector3 center, float radius, HashSet<Piece> result)
        {
            result.Clear();
            int count = Physics.OverlapSphereNonAlloc(center, radius, Hits, PieceMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                // Several colliders of one piece map to the same Piece; the set keeps it once.
                Piece piece = Hits[i] != null ? Hits[i].GetComponentInParent<Piece>() : null;
                if (piece == null || result.Contains(piece))
                {
                    continue;
                }
                RoofFamily family;
                string kind;
                if (RoofFamilies.Identify(piece, out family, out kind))
                {
                    result.Add(piece);
                }
            }
        }

        /// <summary>
        /// Cascade de contact : les pièces de la même famille dont le volume
        /// de collision touche (colliders gonflés) ou qui partagent un point de
        /// construction — sans dépasser le périmètre de la brosse.
        /// </summary>
        internal static void Neighbours(Piece piece, RoofFamily family, List<Piece> result,
            HashSet<Piece> within = null)
        {
            result.Clear();
            if (piece == null)
            {
                return;
            }
            // Each collider box grows by this margin on every side. For example, a 2 × 0.2 × 2 box
            // with margin 0.05 is searched with half extents 1.05 × 0.15 × 1.05.
            float margin = Plugin.ContactMargin.Value;
            HashSet<Piece> found = Found;
            found.Clear();

            // 1. Colliders gonflés : une superposition de boîte par collider de la
            // pièce, non allouante.
            piece.GetComponentsInChildren(false, Colliders);
            foreach (Collider col in Colliders)
            {
                if (col == null || col.isTrigger || !col.enabled)
                {
                    continue;
                }
                int count = OverlapInflated(col, margin);
                for (int i = 0; i < count; i++)
                {
                    Piece other = Hits[i] != null ? Hits[i].GetComponentInParent<Piece>() : null;
                    if (Accept(piece, other, family, within))
                    {
                        found.Add(other);
                    }
                }
            }

            // 2. Points de construction partagés (snap) : liste et boîte
            // réutilisées — pas d'allocation à chaque appui.
            SnapA.Clear();
            piece.GetSnapPoints(SnapA);
            if (SnapA.Count > 0)
            {
                // The bounds are padded by SnapTolerance + margin, for example 0.12 + 0.05 = 0.17,
                // so neighbours whose snap points sit just outside are still reached.
                Bounds bounds = WorldBounds(piece);
                int count = Physics.OverlapBoxNonAlloc(bounds.center,
                    bounds.extents + Vector3.one * (SnapTolerance + margin), Hits,
                    Quaternion.identity, PieceMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Piece other = Hits[i] != null ? Hits[i].GetComponentInParent<Piece>() : null;
                    // Pieces already found through colliders skip the snap test.
                    if (found.Contains(other) || !Accept(piece, other, family, within))
                    {
                        continue;
                    }
                    // Compares against SnapA as filled above, so it must run after GetSnapPoints.
                    if (ShareSnapPoint(other))
                    {
                        found.Add(other);
                    }
                }
            }

            // The order follows set enumeration, not distance.
            result.AddRange(found);
            found.Clear(); // restitue le HashSet partagé dans un état neutre
        }

        private static bool Accept(Piece self, Piece other, RoofFamily family,
            HashSet<Piece> within)
        {
            if (other == null || other == self)
            {
                return false;
            }
            // A null within means no perimeter limit.
            if (within != null && !within.Contains(other))
            {
                return false; // la cascade ne dépasse jamais les pièces sélectionnées
            }
            RoofFamily otherFamily;
            string kind;
            return RoofFamilies.Identify(other, out otherFamily, out kind) && otherFamily == family;
        }

        private static bool ShareSnapPoint(Piece other)
        {
            // Liste réutilisée (pas d'allocation par voisin testé).
            SnapB.Clear();
            other.GetSnapPoints(SnapB);
            // Squared distances avoid a square root: 0.12² = 0.0144.
            float sq = SnapTolerance * SnapTolerance;
            foreach (Transform a in SnapA)
            {
                foreach (Transform b in SnapB)
                {
                    if ((a.position - b.position).sqrMagnitude <= sq)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Superpose le volume du collider en boîte gonflée : les boîtes
        /// se touchent quand les volumes sont à moins de margin l'un de l'autre.
        /// Peuple le buffer Hits (non allouant).</summary>
        private static int OverlapInflated(Collider col, float margin)
        {
            BoxCollider box = col as BoxCollider;
            if (box != null)
            {
                Transform t = box.transform;
                // Absolute scale keeps the half extents non-negative under mirroring. For example,
                // size 2, scale 1.5 and margin 0.05 give 1.55.
                Vector3 half = Vector3.Scale(box.size * 0.5f, Abs(t.lossyScale)) + Vector3.one * margin;
                return Physics.OverlapBoxNonAlloc(t.TransformPoint(box.center), half, Hits,
                    t.rotation, PieceMask, QueryTriggerInteraction.Ignore);
            }
            MeshCollider mesh = col as MeshCollider;
            if (mesh != null && mesh.sharedMesh != null)
            {
                Transform t = mesh.transform;
                // A mesh is approximated by its local bounds turned with the transform, so the box
                // can reach pieces beside hollow parts of the mesh.
                Bounds b = mesh.sharedMesh.bounds;
                Vector3 half = Vector3.Scale(b.extents, Abs(t.lossyScale)) + Vector3.one * margin;
                return Physics.OverlapBoxNonAlloc(t.TransformPoint(b.center), half, Hits,
                    t.rotation, PieceMask, QueryTriggerInteraction.Ignore);
            }
            // Other shapes use the world axis-aligned box, which is larger than the shape when it
            // is rotated.
            Bounds def = col.bounds;
            return Physics.OverlapBoxNonAlloc(def.center, def.extents + Vector3.one * margin, Hits,
                Quaternion.identity, PieceMask, QueryTriggerInteraction.Ignore);
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        internal static Bounds WorldBounds(Piece piece)
        {
            bool any = false;
            // With no non-trigger collider, the result is zero-size bounds at the piece position.
            // Unlike Neighbours, disabled colliders are not skipped.
            Bounds bounds = new Bounds(piece.transform.position, Vector3.zero);
            piece.GetComponentsInChildren(false, BoundsColliders);
            foreach (Collider col in BoundsColliders)
            {
                if (col == null || col.isTrigger)
                {
                    continue;
                }
                if (!any)
                {
                    bounds = col.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(col.bounds);
                }
            }
            return bounds;
        }

    }
}
