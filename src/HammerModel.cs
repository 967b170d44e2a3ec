/*
 * Replaces the hammer prefab's "attach" grip with a copy of the grip from another model, then
 * swaps the prefab's other visible parts for the other model's. Replace measures each grip with
 * Size, which builds a bounding box in the grip's own space from mesh bounds through Encapsulate,
 * and scales the copied grip's children by the ratio of the two sizes. The other parts use the
 * ratio of the largest part on each side. Copies lose their colliders and rigidbodies, and
 * original parts that hold a collider are kept but hidden. If a model or a grip is missing, the
 * method returns false before anything changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Remplace le modèle en bois du marteau de construction par celui d'un autre
    /// outil (la clé de Givrargent). La prise en main du nouveau modèle est recalée
    /// sur celle d'origine, puis mise à l'échelle du marteau.
    /// </summary>
    internal static class HammerModel
    {
        internal static bool Replace(GameObject prefab, GameObject modelSource)
        {
            if (prefab == null || modelSource == null)
            {
                Plugin.Log.LogWarning("Modèle de Givrargent introuvable : le marteau garde son modèle en bois.");
                return false;
            }

            var handGrip = prefab.transform.Find("attach");
            var handGripSource = modelSource.transform.Find("attach");
            if (handGrip == null || handGripSource == null)
            {
                Plugin.Log.LogWarning("Modèle de Givrargent : prise en main introuvable, le marteau garde son modèle en bois.");
                return false;
            }

            float targetLength = Size(handGrip);
            float sourceLength = Size(handGripSource);
            // A size of 0.01 or less on either side falls back to a scale of 1. For example, a
            // grip of 0.5 against a source grip of 1.0 gives 0.5.
            float scale = targetLength > 0.01f && sourceLength > 0.01f ? targetLength / sourceLength : 1f;

            // With worldPositionStays false, the copy keeps its local values, and they are then
            // overwritten with the old grip's pose and scale. Only its children take the ratio.
            var model = Object.Instantiate(handGripSource.gameObject, prefab.transform, false);
            model.name = "attach";
            model.transform.localPosition = handGrip.localPosition;
            model.transform.localRotation = handGrip.localRotation;
            model.transform.localScale = handGrip.localScale;
            ScaleChildren(model.transform, scale);
            StripColliders(model);
            // The copy takes the old grip's place in child order. The old grip is destroyed at
            // once so the loop below no longer finds it among the children.
            model.transform.SetSiblingIndex(handGrip.GetSiblingIndex());
            Object.DestroyImmediate(handGrip.gameObject);

            float targetSpan = 0f;
            float sourceSpan = 0f;
            var targetHead = new List<Transform>();
            foreach (Transform child in prefab.transform)
            {
                if (child == model.transform) continue;
                if (!HasRenderer(child)) continue;
                targetHead.Add(child);
                targetSpan = Mathf.Max(targetSpan, Size(child));
            }

            var sourceHead = new List<Transform>();
            foreach (Transform child in modelSource.transform)
            {
                // Skipped by name because the source grip was already copied. Every child named
                // "attach" is skipped.
                if (child.name == "attach") continue;
                if (!HasRenderer(child)) continue;
                sourceHead.Add(child);
                sourceSpan = Mathf.Max(sourceSpan, Size(child));
            }

            // If either side has no visible part besides its grip, the prefab's other parts stay
            // as they are.
            if (targetHead.Count > 0 && sourceHead.Count > 0)
            {
                // Les autres parties sont recalées sur l'enveloppe de celles du
                // marteau d'origine.
                float headScale = targetSpan > 0.01f && sourceSpan > 0.01f ? targetSpan / sourceSpan : scale;

                foreach (var child in targetHead)
                {
                    if (child.GetComponentInChildren<Collider>(true) != null)
                    {
                        // Une partie porteuse de collider reste en place, sans rendu.
                        foreach (var rend in child.GetComponentsInChildren<Renderer>(true)) rend.enabled = false;
                    }
                    else
                    {
                        // The loop runs over the list gathered earlier rather than over the
                        // transform, so destroying children here does not disturb it.
                        Object.DestroyImmediate(child.gameObject);
                    }
                }

                foreach (var child in sourceHead)
                {
                    var copy = Object.Instantiate(child.gameObject, prefab.transform, false);
                    copy.name = child.name;
                    // Only position and scale are multiplied by headScale. The rotation stays as
                    // copied from the source part.
                    copy.transform.localPosition = child.localPosition * headScale;
                    copy.transform.localScale = child.localScale * headScale;
                    StripColliders(copy);
                }
            }

            Plugin.Debug("Marteau : modèle de " + modelSource.name + " à l'échelle " + scale.ToString("0.00") + " (en main)");
            return true;
        }

        /// <summary>
        /// Only direct children are scaled, and the root keeps its scale. With a scale of 0.5, a
        /// child at (0, 2, 0) moves to (0, 1, 0).
        /// </summary>
        private static void ScaleChildren(Transform root, float scale)
        {
            foreach (Transform child in root)
            {
                child.localPosition *= scale;
                child.localScale *= scale;
            }
        }

        private static void StripColliders(GameObject go)
        {
            // Copies add no physics to the hammer, and the components are gone before Replace
            // returns.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
        }

        // Les rendus de particules ne comptent pas : seule une partie avec un autre
        // rendu est retenue.
        private static bool HasRenderer(Transform t)
        {
            foreach (var rend in t.GetComponentsInChildren<Renderer>(true))
            {
                if (rend is ParticleSystemRenderer) continue;
                return true;
            }
            return false;
        }

        // Plus grande dimension de l'enveloppe, calculée depuis les meshes dans
        // l'espace de root : des renderers désactivés ne donneraient aucune boîte.
        private static float Size(Transform root)
        {
            bool any = false;
            var box = new Bounds();
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Encapsulate(root, mf.transform, mf.sharedMesh.bounds, ref box, ref any);
            }
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                Encapsulate(root, smr.transform, smr.sharedMesh.bounds, ref box, ref any);
            }
            if (!any) return 0f;
            // The largest axis is used. A box of 0.2 × 1.1 × 0.3 gives 1.1.
            return Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
        }

        private static void Encapsulate(Transform root, Transform t, Bounds local, ref Bounds result, ref bool any)
        {
            var min = local.min;
            var max = local.max;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i choose min or max on each axis. For example, i = 5
                // (binary 101) gives (max.x, min.y, max.z).
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                // Each corner goes to world space through t and then back into root space, so
                // every transform between them counts.
                var p = root.InverseTransformPoint(t.TransformPoint(corner));
                if (!any)
                {
                    // The first corner seeds a box of zero size. Starting from the default Bounds
                    // would wrongly include the origin.
                    result = new Bounds(p, Vector3.zero);
                    any = true;
                }
                else
                {
                    result.Encapsulate(p);
                }
            }
        }
    }
}
