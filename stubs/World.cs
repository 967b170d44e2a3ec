// The small world of game content that the example and the tests share, set up as the game
// loads it: the prefabs (items, pieces, effects) under an inactive holder, the databases that
// register them, then the scene (systems, GUI, terrain, a trader, the camera and the player).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class World
{
    private static readonly Color Brown = new Color(0.45f, 0.3f, 0.15f);
    private static readonly Color DarkBrown = new Color(0.25f, 0.16f, 0.1f);
    private static readonly Color Grey = new Color(0.6f, 0.62f, 0.65f);
    private static readonly Color Blue = new Color(0.2f, 0.45f, 1f);
    private static readonly Color Orange = new Color(1f, 0.5f, 0.1f);
    private static readonly Color Black = new Color(0.08f, 0.08f, 0.08f);

    private static TMP_FontAsset s_titleFont;

    // The game's assets, loaded once: worlds come and go, prefabs stay.
    private static List<GameObject> s_items;
    private static List<GameObject> s_pieces;
    private static List<GameObject> s_networked;

    // Makes the world anew.
    public static void Build()
    {
        Reset();
        if (s_items == null)
        {
            LoadPrefabs();
        }

        // ---- the game's systems ----
        Scene<ZNet>("_ZNet");
        Scene<ZoneSystem>("_ZoneSystem");
        Scene<MaterialMan>("_MaterialMan");
        Scene<Chat>("Chat");
        Scene<MessageHud>("MessageHud");
        Scene<Menu>("Menu");
        Localization.instance.SetLanguage("English");

        // The databases wake with their lists filled, as the game loads them.
        GameObject netScene = Asleep("_NetScene");
        netScene.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(s_networked);
        netScene.SetActive(true);
        GameObject objectDB = Asleep("_ObjectDB");
        objectDB.AddComponent<ObjectDB>().m_items = new List<GameObject>(s_items);
        objectDB.SetActive(true);

        // ---- GUI: a 1920 × 1080 canvas with the HUD and the inventory window ----
        new GameObject("EventSystem", typeof(EventSystem));
        if (s_titleFont == null)
        {
            s_titleFont = new TMP_FontAsset { name = "Norsebold" };
        }
        GameObject gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        gui.GetComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
        BuildHud(gui.transform);
        BuildInventoryGui(gui.transform);

        // ---- the land ----
        GameObject terrain = new GameObject("terrain");
        terrain.layer = LayerMask.NameToLayer("terrain");
        BoxCollider ground = terrain.AddComponent<BoxCollider>();
        ground.size = new Vector3(400f, 1f, 400f);
        ground.center = new Vector3(0f, -0.5f, 0f);

        // Haldor sells wood, and tar once the swamp boss is down.
        GameObject haldor = new GameObject("Haldor");
        haldor.transform.position = new Vector3(20f, 0f, 20f);
        Trader trader = haldor.AddComponent<Trader>();
        trader.m_name = "$npc_haldor";
        trader.m_items.Add(new Trader.TradeItem { m_prefab = Asset("Wood"), m_stack = 50, m_price = 25 });
        trader.m_items.Add(new Trader.TradeItem { m_prefab = Asset("Tar"), m_stack = 10, m_price = 60, m_requiredGlobalKey = "defeated_bonemass" });

        // ---- the camera, at the player's eyes, and the player, who knows the vanilla pieces ----
        GameObject camera = new GameObject("Main Camera");
        camera.transform.position = new Vector3(0f, 1.6f, 0f);
        camera.AddComponent<GameCamera>();
        GameObject body = new GameObject("Player");
        Player player = body.AddComponent<Player>();
        body.AddComponent<PlayerController>();
        foreach (GameObject piece in s_pieces)
        {
            player.AddKnownPiece(piece.GetComponent<Piece>());
        }
        Player.m_localPlayer = player;
    }

    // The prefabs: under an inactive holder, so they never wake nor collide.
    private static void LoadPrefabs()
    {
        Transform prefabs = new GameObject("_Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        Object.DontDestroyOnLoad(prefabs.gameObject);

        GameObject placeSound = Prefab(prefabs, "sfx_build_hammer_wood");
        GameObject breakSound = Prefab(prefabs, "sfx_wood_destroyed");
        GameObject lever = Prefab(prefabs, "sfx_lever");
        GameObject rumble = Prefab(prefabs, "fx_thunder_rumble");
        GameObject click = Prefab(prefabs, "sfx_gui_click");

        // Materials that pieces cost.
        GameObject wood = Item(prefabs, "Wood", "$item_wood", 50, Brown);
        GameObject fineWood = Item(prefabs, "FineWood", "$item_finewood", 50, DarkBrown);
        GameObject tar = Item(prefabs, "Tar", "$item_tar", 50, Black);
        GameObject surtlingCore = Item(prefabs, "SurtlingCore", "$item_surtlingcore", 20, Orange);

        // A glowing blue stone.
        GameObject thunderstone = Item(prefabs, "Thunderstone", "$item_thunderstone", 10, Blue);
        Model(thunderstone.transform, "model", new Vector3(0.3f, 0.3f, 0.3f), Vector3.zero, Blue, true);
        GameObject glow = Child(thunderstone.transform, "glow", Vector3.zero);
        glow.AddComponent<Light>().color = Blue;
        ParticleSystem.MainModule sparks = glow.AddComponent<ParticleSystem>().main;
        sparks.startColor = new ParticleSystem.MinMaxGradient(Blue);

        // A silver mace: a grip and a head.
        GameObject mace = Item(prefabs, "MaceSilver", "$item_mace_silver", 1, Grey);
        Model(mace.transform, "attach", new Vector3(0.08f, 0.8f, 0.08f), Vector3.zero, Grey, false);
        Model(mace.transform, "head", new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0f, 0.45f, 0f), Grey, false);

        // Pieces: two roof families (darkwood has no inner corner), a wall roof, a floor, a chest.
        Piece.Requirement[] woodCost = { Cost(wood, 2) };
        Piece.Requirement[] darkwoodCost = { Cost(fineWood, 2), Cost(tar, 1) };
        var pieces = new List<GameObject>
        {
            Roof(prefabs, "wood_roof", woodCost, Brown, placeSound, breakSound),
            Roof(prefabs, "wood_roof_45", woodCost, Brown, placeSound, breakSound),
            Roof(prefabs, "wood_roof_icorner", woodCost, Brown, placeSound, breakSound),
            Roof(prefabs, "darkwood_roof", darkwoodCost, DarkBrown, placeSound, breakSound),
            Roof(prefabs, "darkwood_roof_45", darkwoodCost, DarkBrown, placeSound, breakSound),
            Roof(prefabs, "wood_wall_roof", woodCost, Brown, placeSound, breakSound),
            Roof(prefabs, "wood_floor", woodCost, Brown, placeSound, breakSound),
        };
        GameObject chest = Chest(prefabs, wood, placeSound, breakSound);
        pieces.Add(chest);

        // The hammer and its build table.
        PieceTable table = Prefab(prefabs, "_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces = new List<GameObject>(pieces);
        table.m_categories = new List<Piece.PieceCategory> { Piece.PieceCategory.Building, Piece.PieceCategory.Furniture };
        table.m_categoryLabels = new List<string> { "$hud_building", "$hud_furniture" };
        GameObject hammer = Item(prefabs, "Hammer", "$item_hammer", 1, Brown);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Model(hammer.transform, "attach", new Vector3(0.08f, 1.2f, 0.08f), Vector3.zero, Brown, false);
        Model(hammer.transform, "head", new Vector3(0.45f, 0.25f, 0.25f), new Vector3(0f, 0.6f, 0f), Brown, false);

        // The obliterator: lever effects and a lightning strike (the bolt falls from above).
        GameObject lightning = Prefab(prefabs, "lightning_AOE");
        lightning.AddComponent<ZNetView>();
        lightning.AddComponent<Aoe>().m_damage.m_lightning = 80f;
        lightning.AddComponent<BoxCollider>().isTrigger = true;
        GameObject bolt = Child(lightning.transform, "bolt", new Vector3(0f, 30f, 0f));
        bolt.AddComponent<LightningBolt>();
        bolt.AddComponent<Light>().color = new Color(0.7f, 0.9f, 1f);
        bolt.AddComponent<ParticleSystem>();
        GameObject incinerator = Prefab(prefabs, "incinerator");
        Incinerator obliterator = incinerator.AddComponent<Incinerator>();
        obliterator.m_effectDelayMin = 2.5f;
        obliterator.m_effectDelayMax = 3.5f;
        obliterator.m_leverEffects.m_effectPrefabs = new[] { Effect(lever), Effect(rumble) };
        obliterator.m_lightingAOEs = lightning;

        s_items = new List<GameObject> { hammer, mace, thunderstone, surtlingCore, wood, fineWood, tar };
        s_pieces = pieces;
        s_networked = new List<GameObject>(s_items);
        s_networked.AddRange(pieces);
        s_networked.AddRange(new[] { incinerator, lightning, placeSound, breakSound, lever, rumble, click });
    }

    // Clears what the engine's reset leaves (input, cursor, language, static links), then
    // destroys the scene.
    public static void Reset()
    {
        Engine.Reset();
        Player.m_localPlayer = null;
        ZRoutedRpc.instance = null;
        ZInput.Reset();
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Visible = true;
        Localization.instance.SetLanguage("English");
    }

    // ---- content ----

    private static ItemDrop Asset(string name)
    {
        return s_items.Find(item => item.name == name).GetComponent<ItemDrop>();
    }

    // An item prefab with its icon.
    private static GameObject Item(Transform holder, string name, string token, int maxStack, Color color)
    {
        GameObject go = Prefab(holder, name);
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { Icon(name, color) };
        return go;
    }

    // A roof-like piece: a 2 × 0.2 × 2 board with a snap point at the middle of each edge.
    private static GameObject Roof(Transform holder, string name, Piece.Requirement[] cost, Color color,
        GameObject placeSound, GameObject breakSound)
    {
        GameObject go = Prefab(holder, name);
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_category = Piece.PieceCategory.Building;
        piece.m_resources = cost;
        piece.m_icon = Icon(name, color);
        piece.m_placeEffect.m_effectPrefabs = new[] { Effect(placeSound) };
        go.AddComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs = new[] { Effect(breakSound) };
        Solid(go, new Vector3(2f, 0.2f, 2f), Vector3.zero, color);
        foreach (Vector3 edge in new[] { new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f) })
        {
            Child(go.transform, "_snappoint", edge).tag = "snappoint";
        }
        return go;
    }

    // The wooden chest: a 5 × 2 container that costs 10 wood.
    private static GameObject Chest(Transform holder, GameObject wood, GameObject placeSound, GameObject breakSound)
    {
        GameObject go = Prefab(holder, "piece_chest_wood");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_chest_wood";
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_resources = new[] { Cost(wood, 10) };
        piece.m_icon = Icon("piece_chest_wood", Brown);
        piece.m_placeEffect.m_effectPrefabs = new[] { Effect(placeSound) };
        Container container = go.AddComponent<Container>();
        container.m_name = "$piece_chest_wood";
        container.m_width = 5;
        container.m_height = 2;
        go.AddComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs = new[] { Effect(breakSound) };
        Solid(go, Vector3.one, new Vector3(0f, 0.5f, 0f), Brown);
        return go;
    }

    private static Piece.Requirement Cost(GameObject item, int amount)
    {
        return new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount };
    }

    private static EffectList.EffectData Effect(GameObject prefab)
    {
        return new EffectList.EffectData { m_prefab = prefab };
    }

    // ---- GUI ----

    // The HUD: a full-screen root, the build panel, the piece menu, and the stamina and eitr
    // bars low in the centre column.
    private static void BuildHud(Transform canvas)
    {
        Hud hud = Panel(canvas, "Hud").gameObject.AddComponent<Hud>();
        RectTransform root = Panel(hud.transform, "hudroot");
        hud.m_rootObject = root.gameObject;
        hud.m_buildHud = Panel(root, "BuildHud").gameObject;
        hud.m_buildHud.SetActive(false);
        hud.m_pieceSelectionWindow = Panel(root, "PieceSelection").gameObject;
        hud.m_pieceSelectionWindow.SetActive(false);
        hud.m_staminaBar2Root = Bar(root, "StaminaBar2", 110f);
        hud.m_eitrBarRoot = Bar(root, "EitrBar", 140f);
    }

    // The inventory window, its two grids and the slot frame the game's art uses.
    private static void BuildInventoryGui(Transform canvas)
    {
        RectTransform window = Panel(canvas, "InventoryGui");
        window.gameObject.SetActive(false);
        InventoryGui inventoryGui = window.gameObject.AddComponent<InventoryGui>();
        inventoryGui.m_playerGrid = Panel(window, "PlayerGrid").gameObject.AddComponent<InventoryGrid>();
        inventoryGui.m_containerGrid = Panel(window, "ContainerGrid").gameObject.AddComponent<InventoryGrid>();
        Image slot = Panel(window, "Slot").gameObject.AddComponent<Image>();
        slot.sprite = Icon("item_slot", new Color(0.3f, 0.25f, 0.2f));
        slot.type = Image.Type.Sliced;
        window.gameObject.SetActive(true);
    }

    // A RectTransform filling its parent.
    private static RectTransform Panel(Transform parent, string name)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    // A bar anchored at the bottom centre, its bottom edge `y` above the screen's.
    private static RectTransform Bar(Transform parent, string name, float y)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(320f, 22f);
        return rect;
    }

    // ---- building blocks ----

    // An object of the prefab holder (inactive through its parent).
    private static GameObject Prefab(Transform holder, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder, false);
        return go;
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // A scene object holding one game system.
    private static T Scene<T>(string name)
        where T : MonoBehaviour
    {
        return new GameObject(name).AddComponent<T>();
    }

    // A scene object that wakes only once its components are filled in and it is activated.
    private static GameObject Asleep(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    // A child with a box mesh and a renderer (textured or plain).
    private static void Model(Transform parent, string name, Vector3 size, Vector3 localPosition, Color color, bool textured)
    {
        GameObject go = Child(parent, name, localPosition);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        Material material = Paint(name, color);
        if (textured)
        {
            material.SetTexture("_MainTex", Icon(name, color).texture);
        }
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    // A piece's body on layer "piece": a box collider and a renderer with a coloured material.
    private static void Solid(GameObject go, Vector3 size, Vector3 center, Color color)
    {
        go.layer = LayerMask.NameToLayer("piece");
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(center, size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = Paint(go.name, color);
    }

    private static Material Paint(string name, Color color)
    {
        Material material = new Material(Shader.Find("Standard"));
        material.name = name;
        material.color = color;
        return material;
    }

    // A blank 4 × 4 icon of one colour.
    private static Sprite Icon(string name, Color color)
    {
        Texture2D texture = new Texture2D(4, 4);
        texture.name = name;
        Color32[] pixels = new Color32[16];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = color;
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}
