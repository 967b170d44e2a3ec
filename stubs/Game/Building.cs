// Stand-in for the game's building: Piece (a buildable object, its cost and creator),
// PieceTable (the pieces of a build tool, by category), WearNTear (a piece that can break)
// and PrivateArea (wards that protect an area).
using System;
using System.Collections.Generic;
using UnityEngine;

// A buildable object.
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Building,
        Furniture
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    // One resource of a piece's cost.
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    // The id of the player who built it (0: none), kept in the object's shared data.
    public long GetCreator()
    {
        return GetComponent<ZNetView>().GetZDO().GetLong("creator");
    }

    public void SetCreator(long uid)
    {
        GetComponent<ZNetView>().GetZDO().Set("creator", uid);
    }

    // The piece's snap points: its direct children tagged "snappoint".
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
        {
            if (child.CompareTag("snappoint"))
            {
                points.Add(child);
            }
        }
    }
}

// The pieces a build tool can place, grouped by category, and the one selected.
public class PieceTable : MonoBehaviour
{
    // Pieces per row of the selection grid.
    private const int Columns = 10;

    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts = true;

    // Filled by UpdateAvailable.
    public List<Piece> m_enabledPieces = new List<Piece>();
    public List<Piece> m_availablePieces = new List<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    private Piece.PieceCategory m_selectedCategory;
    private Vector2Int m_selectedPiece;

    // Lists the enabled pieces the player knows, each under its category.
    public void UpdateAvailable(HashSet<string> knownRecipes, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_enabledPieces.Clear();
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        foreach (Piece.PieceCategory unused in Enum.GetValues(typeof(Piece.PieceCategory)))
        {
            m_availablePiecesByCategory.Add(new List<Piece>());
        }
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            m_enabledPieces.Add(piece);
            if (knownRecipes.Contains(piece.m_name))
            {
                m_availablePieces.Add(piece);
                m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
            }
        }
    }

    public void SetCategory(Piece.PieceCategory category)
    {
        m_selectedCategory = category;
    }

    // Selects by column and row within the current category.
    public void SetSelected(Vector2Int p)
    {
        m_selectedPiece = p;
    }

    public Piece GetSelectedPiece()
    {
        List<Piece> pieces = m_availablePiecesByCategory[(int)m_selectedCategory];
        int index = m_selectedPiece.y * Columns + m_selectedPiece.x;
        return index < pieces.Count ? pieces[index] : null;
    }
}

// A piece that can break.
public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();

    // Called when the piece breaks (a container drops its contents).
    public Action m_onDestroyed;

    // The piece breaks: its effect plays, m_onDestroyed runs and the object goes.
    public void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, null, 1f);
        if (m_onDestroyed != null)
        {
            m_onDestroyed();
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

// A ward. This world has none, so every place is open to everyone.
public class PrivateArea : MonoBehaviour
{
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        return true;
    }
}
