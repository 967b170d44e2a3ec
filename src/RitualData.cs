using System.Collections.Generic;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Travail d'un coffre du rituel : la famille visée, les pièces à transformer et les
    /// ressources attendues, avec la grille qui les contient.
    /// </summary>
    internal sealed class RitualData
    {
        internal string Target;
        internal readonly List<PieceRecord> Pieces = new List<PieceRecord>();
        // Item prefab name to count.
        internal readonly Dictionary<string, int> Required = new Dictionary<string, int>();
        internal int Width;
        internal int Height;
    }

    /// <summary>
    /// Pièce enregistrée : préfab, position et rotation au moment de la validation.
    /// </summary>
    internal struct PieceRecord
    {
        internal string Prefab;
        internal Vector3 Position;
        internal Quaternion Rotation;
    }
}
