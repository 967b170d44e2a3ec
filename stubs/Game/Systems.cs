// Stand-in for the game's world systems: ZoneSystem (global keys), Localization ($tokens in
// English and French), MaterialMan (per-object colour overrides on renderers) with its
// MaterialManNotifier, Trader (a trader's stock) and Utils (prefab names).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

// The world's zones; here only the global keys (what the players have achieved).
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name);
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name);
    }
}

// Translates the $tokens of a text into the selected language.
public class Localization
{
    private static Localization m_instance;

    private static readonly Regex Token = new Regex(@"\$\w+");

    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["item_wood"] = "Wood",
        ["item_finewood"] = "Fine wood",
        ["item_tar"] = "Tar",
        ["piece_wood_roof"] = "Wood roof",
        ["piece_darkwood_roof"] = "Darkwood roof",
        ["piece_container_open"] = "Open",
        ["npc_haldor"] = "Haldor",
        ["msg_stackall"] = "Items stacked:",
        ["msg_stackall_none"] = "Nothing to stack",
    };

    private static readonly Dictionary<string, string> French = new Dictionary<string, string>
    {
        ["item_wood"] = "Bois",
        ["item_finewood"] = "Bois fin",
        ["item_tar"] = "Goudron",
        ["piece_wood_roof"] = "Toit en bois",
        ["piece_darkwood_roof"] = "Toit en bois sombre",
        ["piece_container_open"] = "Ouvrir",
        ["npc_haldor"] = "Haldor",
        ["msg_stackall"] = "Objets empilés :",
        ["msg_stackall_none"] = "Rien à empiler",
    };

    private string m_language = "English";

    // Always there, as in the game.
    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
            }
            return m_instance;
        }
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void SetLanguage(string language)
    {
        m_language = language;
    }

    // Every known $token becomes its text (French has its own table, other languages use
    // English); unknown tokens stay as they are.
    public string Localize(string text)
    {
        Dictionary<string, string> table = m_language == "French" ? French : English;
        return Token.Replace(text, match =>
        {
            string word;
            return table.TryGetValue(match.Value.Substring(1), out word) ? word : match.Value;
        });
    }
}

// Colour overrides per object, applied to its renderers without touching their materials.
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance { get; private set; }

    // The overrides of each object, by the object's instance id.
    private readonly Dictionary<int, Dictionary<int, object>> m_blocks = new Dictionary<int, Dictionary<int, object>>();

    private void Awake()
    {
        instance = this;
    }

    // Sets a shader property of every renderer of the object. The last flag is not used here.
    public void SetValue<T>(GameObject go, int nameID, T value, bool forceUpdate = false)
    {
        Dictionary<int, object> values;
        if (!m_blocks.TryGetValue(go.GetInstanceID(), out values))
        {
            values = new Dictionary<int, object>();
            m_blocks[go.GetInstanceID()] = values;
        }
        if (go.GetComponent<MaterialManNotifier>() == null)
        {
            go.AddComponent<MaterialManNotifier>();
        }
        values[nameID] = value;
        Apply(go, values);
    }

    public void ResetValue(GameObject go, int nameID)
    {
        Dictionary<int, object> values;
        if (m_blocks.TryGetValue(go.GetInstanceID(), out values) && values.Remove(nameID))
        {
            Apply(go, values);
        }
    }

    // The object is gone (its notifier tells): its overrides go too.
    internal void Unregister(GameObject go)
    {
        m_blocks.Remove(go.GetInstanceID());
    }

    // Colours reach the renderers as property blocks.
    private static void Apply(GameObject go, Dictionary<int, object> values)
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foreach (KeyValuePair<int, object> pair in values)
        {
            if (pair.Value is Color color)
            {
                block.SetColor(pair.Key, color);
            }
        }
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            renderer.SetPropertyBlock(values.Count > 0 ? block : null);
        }
    }
}

// Tells the MaterialMan when its object goes.
public class MaterialManNotifier : MonoBehaviour
{
    private void OnDestroy()
    {
        if (MaterialMan.instance != null)
        {
            MaterialMan.instance.Unregister(gameObject);
        }
    }
}

// A trader and what it sells.
public class Trader : MonoBehaviour
{
    public string m_name = string.Empty;
    public List<TradeItem> m_items = new List<TradeItem>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = string.Empty;
        public string m_name = string.Empty;
        public string m_tooltip = string.Empty;
        public Sprite m_icon;
        public string m_buyKey = string.Empty;
        public string m_incrementKey = string.Empty;
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    // The items on sale now: those whose required global key is empty or set.
    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
            {
                available.Add(item);
            }
        }
        return available;
    }
}

public static class Utils
{
    // The prefab's name: the object's name without "(Clone)" and what follows.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
