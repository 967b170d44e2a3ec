using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Objets ajoutés au jeu : le MARTEAU DU COUVREUR, la PIERRE DU TONNERRE et le
    /// coffre du rituel. Tous sont dérivés au chargement des vrais objets du jeu :
    /// modèles et icônes viennent du jeu, seul le vert est propre à la mod.
    /// </summary>
    internal static class RooferItems
    {
        /// <summary>
        /// These names are lookup keys. IsHammer and IsRune compare drop prefab names against them,
        /// IsChestPiece compares prefab names, and RegisterInZNetScene files each clone under the
        /// stable hash of its name.
        /// </summary>
        internal const string HammerPrefabName = "EasyRoofing_RooferHammer";
        internal const string RunePrefabName = "EasyRoofing_ThunderRune";
        internal const string ChestPrefabName = "EasyRoofing_RitualChest";

        /// <summary>
        /// Reads the right-hand item field of a Humanoid by name. The field is resolved once, when
        /// this class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        // Le vert n'a que la teinte : la luminosité et le contraste de la texture
        // du jeu sont conservés.
        private static readonly Color Green = new Color(0.42f, 1.25f, 0.45f);

        // Le vert des icônes : plus clair, pour qu'il ne plombe pas la luminosité
        // de l'image.
        private static readonly Color IconGreen = new Color(0.55f, 1.6f, 0.6f);
        /// <summary>
        /// Each of these stays null until its source is found. The Create methods test for null to
        /// mean "not made yet", which lets both Register paths run in either order.
        /// </summary>
        private static GameObject _prefabRoot;
        private static GameObject _hammer;
        private static GameObject _rune;
        private static GameObject _chest;
        private static PieceTable _table;
        // Nom traduit (fixé à la création) : le marteau se reconnaît aussi à travers
        // l'inventaire réseau, réduit au nom de l'objet.
        private static string _hammerName;
        private static string _runeName;

        // Le marteau reprend le modèle du maillet argenté du jeu, lu sur son préfab.
        private const string ModelSourceName = "MaceSilver";

        internal static GameObject ChestPrefab
        {
            get { return _chest; }
        }

        internal static PieceTable Table
        {
            get { return _table; }
        }

        /// <summary>
        /// Null before the hammer exists. TraderStock.Add skips a null drop.
        /// </summary>
        internal static ItemDrop HammerDrop
        {
            get { return _hammer != null ? _hammer.GetComponent<ItemDrop>() : null; }
        }

        internal static ItemDrop RuneDrop
        {
            get { return _rune != null ? _rune.GetComponent<ItemDrop>() : null; }
        }

        /// <summary>Reconnaît le marteau, y compris quand il a voyagé par l'inventaire
        /// réseau où seul le nom de l'objet survit, pas le préfab.</summary>
        internal static bool IsHammer(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            if (item.m_dropPrefab != null &&
                item.m_dropPrefab.name == HammerPrefabName)
            {
                return true;
            }
            // Fallback for items that have no drop prefab. It compares against the translated name
            // captured in CreateHammer, so it matches nothing before creation.
            return _hammerName != null && item.m_shared != null &&
                   item.m_shared.m_name == _hammerName;
        }

        internal static bool IsRune(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            if (item.m_dropPrefab != null &&
                item.m_dropPrefab.name == RunePrefabName)
            {
                return true;
            }
            return _runeName != null && item.m_shared != null &&
                   item.m_shared.m_name == _runeName;
        }

        internal static bool IsChestPiece(Piece piece)
        {
            // Matches the template itself or any object whose prefab name, as reduced by
            // Utils.GetPrefabName, is ChestPrefabName.
            return piece != null &&
                   (piece.gameObject == _chest ||
                    Utils.GetPrefabName(piece.gameObject) == ChestPrefabName);
        }

        internal static bool IsHammerEquipped()
        {
            Player player = Player.m_localPlayer;
            return player != null && IsHammer(RightItem(player));
        }

        private static Transform PrefabRoot
        {
            get
            {
                // The root is made inactive before anything is parented to it, so clones
                // placed under it act as dormant templates. DontDestroyOnLoad keeps them across
                // scene loads. The null test recreates the root if it was destroyed.
                if (_prefabRoot == null)
                {
                    _prefabRoot = new GameObject("EasyRoofing_Prefabs");
                    _prefabRoot.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_prefabRoot);
                }
                return _prefabRoot.transform;
            }
        }

        /// <summary>
        /// Clonage du maillet et de la pierre du tonnerre depuis l'ObjectDB, coffre
        /// et table de construction partagée, puis inscription des objets.
        /// </summary>
        internal static void RegisterInObjectDB(ObjectDB db)
        {
            try
            {
                // Nothing is created while the item list is empty, so a later call can still do
                // the work.
                if (db == null || db.m_items == null || db.m_items.Count == 0)
                {
                    return;
                }
                GameObject hammerSource = db.GetItemPrefab("Hammer");
                // Without Thunderstone the rune is cloned from SurtlingCore and keeps that item's
                // look.
                GameObject runeSource = db.GetItemPrefab("Thunderstone") ??
                                        db.GetItemPrefab("SurtlingCore");
                // With no hammer source this call creates nothing, not even the rune or the chest.
                if (hammerSource == null)
                {
                    return;
                }
                CreateHammer(hammerSource, db.GetItemPrefab(ModelSourceName));
                if (runeSource != null)
                {
                    CreateRune(runeSource);
                }
                // The chest needs the scene's prefab list. Without a scene it is created later by
                // RegisterInZNetScene.
                if (ZNetScene.instance != null)
                {
                    CreateChest(ZNetScene.instance.m_prefabs);
                }
                UpdateTable();
                // Les objets arrivent après l'initialisation de l'ObjectDB : sans
                // mise à jour de ses dictionnaires, ils n'y seraient pas trouvés.
                bool added = false;
                // The chest is a piece, not an item, so it is registered only in the scene.
                GameObject[] fresh = { _hammer, _rune };
                foreach (GameObject item in fresh)
                {
                    if (item != null && !db.m_items.Contains(item))
                    {
                        db.m_items.Add(item);
                        added = true;
                    }
                }
                if (added)
                {
                    RefreshItemHashes(db);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so loading goes on. Objects already made
                // are kept, and later calls skip them.
                Plugin.Log.LogError("Enregistrement des objets (ObjectDB) : " + ex);
            }
        }

        /// <summary>
        /// Clonage de Hammer et Thunderstone depuis la liste des préfabs de la scène,
        /// puis inscription des objets et du coffre dans la scène réseau.
        /// </summary>
        internal static void RegisterInZNetScene(ZNetScene scene)
        {
            try
            {
                if (scene == null)
                {
                    return;
                }
                if (_hammer == null)
                {
                    GameObject hammerSource = scene.m_prefabs.Find(p => p != null && p.name == "Hammer");
                    if (hammerSource != null)
                    {
                        GameObject modelSource = scene.m_prefabs.Find(
                            p => p != null && p.name == ModelSourceName);
                        CreateHammer(hammerSource, modelSource);
                    }
                }
                if (_rune == null)
                {
                    GameObject runeSource = scene.m_prefabs.Find(
                        p => p != null && p.name == "Thunderstone") ??
                        scene.m_prefabs.Find(p => p != null && p.name == "SurtlingCore");
                    if (runeSource != null)
                    {
                        CreateRune(runeSource);
                    }
                }
                CreateChest(scene.m_prefabs);
                UpdateTable();
                // Name lookups go through this private dictionary, so each clone is also written
                // there under the hash of its name. Assigning through the indexer overwrites a
                // previous entry, so a repeated call does not throw.
                Dictionary<int, GameObject> named = Traverse.Create(scene).Field("m_namedPrefabs")
                    .GetValue<Dictionary<int, GameObject>>();
                foreach (GameObject item in new[] { _hammer, _rune, _chest })
                {
                    if (item == null)
                    {
                        continue;
                    }
                    if (!scene.m_prefabs.Contains(item))
                    {
                        scene.m_prefabs.Add(item);
                    }
                    if (named != null)
                    {
                        named[item.name.GetStableHashCode()] = item;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Enregistrement des objets (ZNetScene) : " + ex);
            }
        }

        private static void CreateHammer(GameObject source, GameObject modelSource)
        {
            if (_hammer != null)
            {
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(source, PrefabRoot, false);
            go.name = HammerPrefabName;

            ItemDrop itemDrop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            // The name is captured once, at creation. IsHammer keeps comparing against this exact
            // string.
            _hammerName = Lang.Get("hammer_name");
            shared.m_name = _hammerName;
            shared.m_description = Lang.Get("hammer_desc");

            // Modèle remplacé par le maillet argenté du jeu quand c'est possible ;
            // l'icône suit le modèle retenu.
            bool modelReplaced = HammerModel.Replace(go, modelSource);
            Sprite[] icons = modelReplaced ? modelSource.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons
                                           : shared.m_icons;
            if (icons != null && icons.Length > 0)
            {
                // Only the first icon is kept, tinted.
                shared.m_icons = new Sprite[] { UiKit.TintSprite(icons[0], IconGreen, modelReplaced ? 0.35f : 0.80f) };
            }

            // Table de construction propre au marteau (clone de celle du jeu), vidée :
            // seul le coffre du rituel y est ajouté.
            PieceTable vanilla = shared.m_buildPieces;
            // Cloning gives a separate table, so emptying it below never touches the game hammer's
            // table. Without a source table, a bare PieceTable is made at the scene root.
            GameObject tableGo = vanilla != null
                ? UnityEngine.Object.Instantiate(vanilla.gameObject, PrefabRoot, false)
                : new GameObject("table", typeof(PieceTable));
            // Needed for the new-GameObject branch, which is not created under PrefabRoot.
            tableGo.transform.SetParent(PrefabRoot, false);
            tableGo.name = "EasyRoofing_PieceTable";
            _table = tableGo.GetComponent<PieceTable>();
            // Starts empty; only UpdateTable adds the chest.
            _table.m_pieces = new List<GameObject>();
            _table.m_canRemovePieces = false;
            _table.m_canRemoveFeasts = false;
            // The single Misc category matches the chest's category set in CreateChest. The label
            // list runs parallel to the category list.
            _table.m_categories = new List<Piece.PieceCategory> { Piece.PieceCategory.Misc };
            _table.m_categoryLabels = new List<string> { "$hud_misc" };
            shared.m_buildPieces = _table;
            // Points the item at its own clone, which is what IsHammer's first check reads.
            itemDrop.m_itemData.m_dropPrefab = go;

            // Modèle remplacé : voile vert léger ; sinon, simple teinte verte.
            if (modelReplaced)
            {
                Greenify.Apply(go, lightTint: true);
            }
            else
            {
                Tint(go, Green);
            }
            // Assigned last. If anything above throws, _hammer stays null and a later call starts
            // again with a new clone.
            _hammer = go;
        }

        private static void CreateRune(GameObject source)
        {
            if (_rune != null)
            {
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(source, PrefabRoot, false);
            go.name = RunePrefabName;

            ItemDrop itemDrop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            _runeName = Lang.Get("rune_name");
            shared.m_name = _runeName;
            shared.m_description = Lang.Get("rune_description");
            // At least 10 per stack; a larger source value is kept.
            shared.m_maxStackSize = Mathf.Max(10, shared.m_maxStackSize);
            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                shared.m_icons = new Sprite[] { UiKit.TintSprite(shared.m_icons[0], IconGreen, 0.65f) };
            }
            itemDrop.m_itemData.m_dropPrefab = go;
            Greenify.Apply(go, lightTint: false);
            _rune = go;
        }

        /// <summary>
        /// Coffre du rituel : clone du coffre en bois du jeu (à défaut, de la première
        /// pièce à conteneur), portant le composant RitualChest.
        /// </summary>
        private static void CreateChest(List<GameObject> prefabs)
        {
            if (_chest != null || prefabs == null)
            {
                return;
            }
            GameObject source = prefabs.Find(p => p != null && p.name == "piece_chest_wood") ??
                                prefabs.Find(p => p != null && p.GetComponent<Container>() != null && p.GetComponent<Piece>() != null);
            if (source == null)
            {
                Plugin.Log.LogWarning("Coffre du jeu introuvable : le coffre du rituel ne sera pas disponible.");
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(source, PrefabRoot, false);
            go.name = ChestPrefabName;

            Piece piece = go.GetComponent<Piece>();
            piece.m_name = Lang.Get("chest_name");
            piece.m_description = Lang.Get("chest_description");
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            piece.m_resources = new Piece.Requirement[0]; // constructible sans ressources
            Container container = go.GetComponent<Container>();
            container.m_name = Lang.Get("chest_name");
            // 8 × 4 = 32 slots.
            container.m_width = RitualChest.MaxWidth;
            container.m_height = RitualChest.MaxHeight;
            container.m_autoDestroyEmpty = false; // ne doit jamais disparaître
            // Added to the template, so every placed chest carries it.
            go.AddComponent<RitualChest>();
            Tint(go, new Color(0.8f, 1.15f, 0.8f, 1f));
            _chest = go;
        }

        private static void UpdateTable()
        {
            if (_table == null || _chest == null)
            {
                return;
            }
            if (!_table.m_pieces.Contains(_chest))
            {
                _table.m_pieces.Add(_chest);
            }
        }

        /// <summary>Reconstruit les dictionnaires internes de l'ObjectDB, pour que
        /// les nouveaux objets y soient trouvés.</summary>
        private static void RefreshItemHashes(ObjectDB db)
        {
            foreach (string method in new[] { "UpdateRegisters", "UpdateItemHashes" })
            {
                Traverse call = Traverse.Create(db).Method(method);
                if (call.MethodExists())
                {
                    call.GetValue();
                    return;
                }
            }
        }

        private static void Tint(GameObject prefab, Color color)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials.
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }
                    // The copy sits on the template, so instances spawned from it share the tinted
                    // copy. Materials without _Color are still copied but left unchanged.
                    Material instance = new Material(materials[i]); // ne touche jamais aux matériaux partagés
                    instance.name = materials[i].name + "_easyroofing";
                    if (instance.HasProperty("_Color"))
                    {
                        instance.color = color;
                    }
                    materials[i] = instance;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = materials;
            }
        }
    }
}
