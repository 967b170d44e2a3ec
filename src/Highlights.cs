using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Éclairage d'une pièce par le MaterialMan du jeu : la couleur rendue est
    /// multipliée et une émission ajoutée, sans rien écrire dans les matériaux.
    /// Les objets éclairés sont suivis pour pouvoir être restaurés.
    /// </summary>
    internal static class Highlights
    {
        internal static readonly Color Selected = new Color(0.35f, 1f, 0.35f);
        internal static readonly Color Invalid = new Color(1f, 0.25f, 0.2f);
        internal static readonly Color Hover = new Color(1f, 0.85f, 0.3f);
        internal static readonly Color HoverRemove = new Color(1f, 0.55f, 0.2f);

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Keyed by GameObject; a destroyed key stays until PruneDestroyed or ClearAll.
        /// </summary>
        private static readonly Dictionary<GameObject, Entry> Lit = new();

        /// <summary>
        /// If the field is not found, every piece counts as unknown and is cleaned up fully on
        /// restore.
        /// </summary>
        private static readonly FieldInfo BlocksField = AccessTools.Field(typeof(MaterialMan), "m_blocks");

        /// <summary>
        /// Reused buffers. Dead exists because a dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Renderer> Renderers = new();
        private static readonly List<GameObject> Dead = new();

        private struct Entry
        {
            // Émission telle que posée : évite de la reposer à l'identique.
            internal Color Applied;
            // La pièce n'était pas connue du MaterialMan : son notifieur et ses
            // blocs de propriétés sont retirés au nettoyage.
            internal bool Ours;
        }

        internal static void Set(Piece piece, Color color)
        {
            if (piece == null) return;
            // Steady highlights use a strength of 0.45.
            Set(piece.gameObject, color, 0.45f);
        }

        internal static void Set(GameObject go, Color color, float emission)
        {
            var man = MaterialMan.instance;
            if (go == null || man == null) return;

            var emissionColor = color * emission;
            // The alpha carries the strength, so the same colour at another strength is still
            // redrawn. Selected at 0.45 is recorded as (0.1575, 0.45, 0.1575, 0.45).
            emissionColor.a = emission;

            Entry record;
            if (Lit.TryGetValue(go, out record))
            {
                // Déjà dessinée à l'identique : on ne retouche rien.
                if (record.Applied == emissionColor) return;
            }
            else
            {
                // Decided only on the first lighting and kept through later updates.
                record.Ours = !IsRegistered(man, go);
            }

            man.SetValue(go, EmissionId, color * emission, false);
            // La couleur rendue est un mélange pâle vers la teinte.
            man.SetValue(go, ColorId, Color.Lerp(Color.white, color, 0.55f), false);

            record.Applied = emissionColor;
            Lit[go] = record;
        }

        /// <summary>
        /// Retire l'émission et la couleur posées sur la pièce.
        /// </summary>
        internal static void Clear(Piece piece)
        {
            if (piece != null) Clear(piece.gameObject);
        }

        internal static void Clear(GameObject go)
        {
            Entry record;
            if (go == null || !Lit.TryGetValue(go, out record)) return;

            // Removed before restoring, so a second Clear finds nothing.
            Lit.Remove(go);
            Restore(go, record.Ours);
        }

        /// <summary>
        /// Oublie les pièces détruites entre-temps (Unity les compare à null).
        /// </summary>
        internal static void PruneDestroyed()
        {
            foreach (var go in Lit.Keys)
            {
                // Destroyed objects are only forgotten, not restored.
                if (go == null) Dead.Add(go);
            }

            if (Dead.Count == 0) return;

            foreach (var go in Dead) Lit.Remove(go);
            Dead.Clear();
        }

        internal static void ClearAll()
        {
            foreach (var pair in Lit)
            {
                if (pair.Key != null) Restore(pair.Key, pair.Value.Ours);
            }
            Lit.Clear();
        }

        private static void Restore(GameObject go, bool ours)
        {
            var man = MaterialMan.instance;
            if (man == null) return;

            man.ResetValue(go, EmissionId);
            man.ResetValue(go, ColorId);

            if (!ours) return;

            // Pièce inconnue du jeu : son notifieur et ses blocs de propriétés partent.
            try
            {
                var notifier = go.GetComponent<MaterialManNotifier>();
                if (notifier != null) UnityEngine.Object.DestroyImmediate(notifier);

                go.GetComponentsInChildren(true, Renderers);
                foreach (var rend in Renderers)
                {
                    // A null block removes every per-renderer override on these renderers.
                    if (rend != null) rend.SetPropertyBlock(null);
                }
                Renderers.Clear();
            }
            catch (Exception e)
            {
                Plugin.Debug("Surlignage : nettoyage impossible (" + e.Message + ")");
            }
        }

        private static bool IsRegistered(MaterialMan man, GameObject go)
        {
            var blocks = BlocksField != null ? BlocksField.GetValue(man) as IDictionary : null;
            // The game keys its blocks by instance ID.
            return blocks != null && blocks.Contains(go.GetInstanceID());
        }
    }

    /// <summary>
    /// Éclat transitoire sur une pièce : l'émission retombe en un peu moins d'une
    /// seconde, puis le composant se retire.
    /// </summary>
    internal sealed class FlashFade : MonoBehaviour
    {
        private const float Duration = 0.9f;

        private float _start;

        private void Start()
        {
            _start = Time.time;
        }

        private void Update()
        {
            // u runs from 0 to 1 over 0.9 s.
            float u = (Time.time - _start) / Duration;
            if (u >= 1f)
            {
                // Cleared before Destroy, so the Clear in OnDestroy then finds nothing.
                Highlights.Clear(gameObject);
                Destroy(this);
                return;
            }

            float k = 1f - u;
            // At k = 0.5 the strength is 1.4 × 0.25 = 0.35 and the colour is halfway from white to
            // Selected.
            Highlights.Set(gameObject, Color.Lerp(Color.white, Highlights.Selected, k), 1.4f * k * k);
        }

        private void OnDestroy()
        {
            // Also restores the piece if the component is removed or the object destroyed before
            // the fade ends.
            Highlights.Clear(gameObject);
        }
    }
}
