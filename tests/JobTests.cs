/*
 * Each test drives the plugin through text host actions: a Play is built from action strings and
 * more steps are chained with Do, then the test checks game objects, config and language files, UI
 * texts and the last shown message in Play.Last. The Roof, PaintRow and PlaceChest arrays are
 * reusable scenes. ChestPlaced and ChestFilled chain these scenes in order, so later tests,
 * including RuleTests, start from a placed or a filled chest. The helpers at the end find plugin
 * UI and pieces among all loaded objects by name or position, and report hint texts, card choice
 * and highlight colour.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Xunit;

namespace EasyRoofing.Tests
{
    /// <summary>
    /// One test a job of the plugin, played through the example's host actions.
    /// </summary>
    public class JobTests
    {
        // Three wood roofs in a row and an inner corner, which darkwood lacks, beside them.
        internal static readonly string[] Roof =
        {
            "build wood_roof 0 3 0", "build wood_roof 2 3 0", "build wood_roof 4 3 0", "build wood_roof_icorner 2 3 2"
        };

        /// <summary>
        /// Aims at the middle wood roof and paints for two frames; with the default brush this
        /// marks the three roofs in the row, while the inner corner shows red because darkwood has
        /// no such shape.
        /// </summary>
        internal static readonly string[] PaintRow = { "aim 2 3 0", "hold Attack", "frames 2", "release Attack" };

        /// <summary>
        /// With a painted selection, BuildMenu asks for the chest instead of opening the roof menu,
        /// so the Attack that follows places the chest at (0, 0, 6).
        /// </summary>
        internal static readonly string[] PlaceChest = { "press BuildMenu", "aim 0 0 6", "press Attack" };

        internal static Play ChestPlaced()
        {
            // The order matters: the chest's job is taken from the selection painted before it is
            // placed.
            return new Play(Play.Roofer("darkwood_roof")).Do(Roof).Do(PaintRow).Do(PlaceChest);
        }

        internal static Play ChestFilled()
        {
            // Six Fine wood and three Tar are exactly what three darkwood pieces need (3 × 2 and 3
            // × 1). Two runes are given so a test can use one and still see one left.
            return ChestPlaced().Do("give FineWood 6", "give Tar 3", "put FineWood", "put Tar", "give EasyRoofing_ThunderRune 2");
        }

        [Fact]
        public void StartUpBindsSettingsWritesLanguagesAndAppliesPatches()
        {
            // A Play with no actions only runs start-up.
            new Play();

            // Single() proves exactly one Plugin exists. It stays disabled until the hammer is
            // equipped.
            Assert.Same(Plugin.Instance, Resources.FindObjectsOfTypeAll<Plugin>().Single());
            Assert.False(Plugin.Instance.enabled);
            string cfg = File.ReadAllText(Path.Combine(Play.ConfigFolder, Plugin.Guid + ".cfg"));
            // Each entry is matched as written text. BrushRadius and GuideSeen carry only "key =
            // ", so any stored value passes.
            string[] settings =
            {
                "BrushRadius = ", "AimRange = 50", "MaxPieces = 200", "CancelKey = Backspace", "OnlyOwnPieces = false",
                "ContactMargin = 0.05", "ShowHints = true", "WindowScale = 1", "GuideSeen = ", "TraderName = Haldor",
                "HammerPrice = 120", "HammerRequiredKey = defeated_eikthyr", "RunePrice = 40",
                "RuneRequiredKey = defeated_gdking", "ThunderDelay = 0", "LoreTexts = true", "FullLogs = false"
            };
            // Every setting entry must appear somewhere in the saved config file.
            Assert.All(settings, setting => Assert.Contains(setting, cfg));
            string languages = Path.Combine(Play.ConfigFolder, "EasyRoofing", "Languages");
            Assert.Contains("hammer_name = Roofer's Hammer", File.ReadAllText(Path.Combine(languages, "English.txt")));
            Assert.Contains("hammer_name = Marteau du Couvreur", File.ReadAllText(Path.Combine(languages, "French.txt")));

            // This is a lower bound: a patch class may patch more than one method, so patched
            // methods owned by the plugin's Guid must be at least as many as the patch classes.
            int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
            Assert.True(patched >= patchClasses, patched + " methods patched for " + patchClasses + " patch classes");
        }

        [Fact]
        public void NewItemsAreMadeOnceRegisteredAndGreen()
        {
            new Play();

            // Each new item must be one and the same prefab in ObjectDB and ZNetScene.
            GameObject hammer = ObjectDB.instance.GetItemPrefab(RooferItems.HammerPrefabName);
            GameObject rune = ObjectDB.instance.GetItemPrefab(RooferItems.RunePrefabName);
            GameObject chest = ZNetScene.instance.GetPrefab(RooferItems.ChestPrefabName);
            Assert.Same(hammer, ZNetScene.instance.GetPrefab(RooferItems.HammerPrefabName));
            Assert.Same(rune, ZNetScene.instance.GetPrefab(RooferItems.RunePrefabName));

            // The hammer's own table holds only the chest; the game's hammer keeps its pieces.
            Assert.Equal(new[] { chest }, Shared(hammer).m_buildPieces.m_pieces);
            GameObject vanilla = ObjectDB.instance.GetItemPrefab("Hammer");
            // The game's hammer still has its eight pieces and does not gain the chest.
            Assert.Equal(8, Shared(vanilla).m_buildPieces.m_pieces.Count);
            Assert.DoesNotContain(chest, Shared(vanilla).m_buildPieces.m_pieces);

            // The chest: 8 × 4, free, with the ritual component.
            Assert.NotNull(chest.GetComponent<RitualChest>());
            // 8 × 4 gives 32 slots, the ceiling that the too-many-resources refusal in RuleTests
            // quotes.
            Assert.Equal(32, chest.GetComponent<Container>().m_width * chest.GetComponent<Container>().m_height);
            Assert.Empty(chest.GetComponent<Piece>().m_resources);

            // The hammer wears the silver mace (light green), the rune is green, icons are tinted;
            // the game's own items keep their look.
            Assert.All(hammer.GetComponentsInChildren<Renderer>(true), r => Assert.EndsWith("_lightgreen", r.sharedMaterial.name));
            Assert.All(rune.GetComponentsInChildren<Renderer>(true), r => Assert.EndsWith("_green", r.sharedMaterial.name));
            foreach (string item in new[] { "Hammer", "MaceSilver", "Thunderstone" })
            {
                GameObject own = ObjectDB.instance.GetItemPrefab(item);
                Assert.All(own.GetComponentsInChildren<Renderer>(true), r => Assert.DoesNotContain("green", r.sharedMaterial.name));
                Assert.Equal(item, Shared(own).m_icons[0].name);
            }
            // Compares only the first pixel of each icon. The tinted hammer icon must be greener
            // and less red than the silver mace icon it came from.
            Color32 tinted = Shared(hammer).m_icons[0].texture.GetPixels32()[0];
            Color32 silver = Shared(ObjectDB.instance.GetItemPrefab("MaceSilver")).m_icons[0].texture.GetPixels32()[0];
            Assert.True(tinted.g > silver.g && tinted.r < silver.r);

            // A later copy of the database registers nothing twice.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            Assert.Single(ObjectDB.instance.m_items, hammer);
            Assert.Single(ZNetScene.instance.m_prefabs, chest);
        }

        [Fact]
        public void TraderSellsHammerAndRuneOnceTheirKeysAreSet()
        {
            Play play = new Play();
            // Only one trader is active in the test world, and it is Haldor.
            Trader haldor = Resources.FindObjectsOfTypeAll<Trader>().Single(t => t.gameObject.activeInHierarchy);
            // Before any global key is set, only the trader's own Wood is offered.
            Assert.Equal(new[] { "Wood" }, haldor.GetAvailableItems().Select(i => i.m_prefab.name));

            play.Do("globalkey defeated_eikthyr");
            // An extra call before the check means repeated calls must not add the hammer twice,
            // which Assert.Single then proves.
            haldor.GetAvailableItems();
            Trader.TradeItem hammer = Assert.Single(haldor.GetAvailableItems(), i => i.m_prefab == RooferItems.HammerDrop);
            Assert.Equal(120, hammer.m_price);
            Assert.DoesNotContain(haldor.GetAvailableItems(), i => i.m_prefab == RooferItems.RuneDrop);

            play.Do("globalkey defeated_gdking");
            Assert.Equal(40, Assert.Single(haldor.GetAvailableItems(), i => i.m_prefab == RooferItems.RuneDrop).m_price);
            // A trader named Hildir gets nothing, because TraderName is Haldor.
            Trader other = new GameObject("Hildir").AddComponent<Trader>();
            other.m_name = "$npc_hildir";
            Assert.Empty(other.GetAvailableItems());
        }

        [Fact]
        public void EquippingTheHammerActivatesTheRoofer()
        {
            // Attacking before a target roof is chosen gives the prompt instead of painting.
            Play play = new Play("give EasyRoofing_RooferHammer 1", "equip EasyRoofing_RooferHammer", "aim 0 0 3", "press Attack");

            Assert.True(Plugin.Instance.enabled);
            Assert.True(Hints().activeSelf);
            Assert.Equal("Choose the new roof first (right click).", Play.Last);
            // Vanilla building is suppressed: the hammer's table placed nothing.
            Assert.Empty(Play.Pieces("EasyRoofing"));

            play.Do("unequip");
            Assert.False(Plugin.Instance.enabled);
            Assert.False(Hints().activeSelf);

            play.Do("equip EasyRoofing_RooferHammer");
            Assert.True(RooferController.Active);
            // Death deactivates the roofer within one frame.
            Play.Me.SetHealth(0f);
            play.Do("frames 1");
            Assert.False(RooferController.Active);
            play.NoErrors();
        }

        [Fact]
        public void RoofMenuListsFamiliesShowsTheGuideOnceAndSetsTheRoof()
        {
            Play play = new Play("give EasyRoofing_RooferHammer 1", "equip EasyRoofing_RooferHammer");
            // GuideSeen is reset so the first menu opening shows the guide; the config check below
            // shows it is written back as true.
            Plugin.GuideSeen.Value = false;
            play.Do("press BuildMenu");

            Assert.True(RoofMenu.IsOpen);
            Assert.False(Hud.IsPieceSelectionVisible());
            Assert.Contains("How it works", MenuTexts());
            Assert.Contains("GuideSeen = true", File.ReadAllText(Path.Combine(Play.ConfigFolder, Plugin.Guid + ".cfg")));
            // The cursor stays unlocked while the menu is open.
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);

            // Back leaves the guide for the family cards.
            play.Do("click Back");
            string cards = string.Join("\n", MenuTexts());
            // Only card titles start with "<b>", so two titles means two roof families.
            Assert.Equal(2, MenuTexts().Count(t => t.StartsWith("<b>")));
            // Wood has three shapes and darkwood only two, which matches the missing inner corner.
            Assert.Contains("<b>Wood roof</b>\n<size=13><color=#C9BFA9>3 shapes   •   Per piece: 2 Wood", cards);
            Assert.Contains("<b>Darkwood roof</b>\n<size=13><color=#C9BFA9>2 shapes   •   Per piece: 2 Fine wood, 1 Tar", cards);

            play.Do("click Roof_darkwood_roof");
            Assert.Equal("New roof: Darkwood roof", Play.Last);
            Assert.False(RoofMenu.IsOpen);

            play.Do("press BuildMenu");
            // The guide does not come back on the second opening.
            Assert.DoesNotContain("How it works", MenuTexts());
            // The chosen card is marked by a gold outline.
            Assert.True(Chosen("Roof_darkwood_roof"));
            Assert.False(Chosen("Roof_wood_roof"));
            play.Do("click Help");
            Assert.Contains("How it works", MenuTexts());
            // Escape closes the roof menu without also opening the game menu.
            play.Do("press Escape");
            Assert.False(RoofMenu.IsOpen);
            Assert.False(Menu.IsVisible());
            play.Do("press BuildMenu", "click Close");
            Assert.False(RoofMenu.IsOpen);
            // Closing the menu locks the cursor again.
            Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);
            play.NoErrors();
        }

        [Fact]
        public void PaintingChoosesEquivalentRoofsErasesResizesAndCancels()
        {
            Play play = new Play(Play.Roofer("darkwood_roof")).Do(Roof).Do(PaintRow);

            Assert.Equal(3, RooferController.BuildData().Pieces.Count);
            // (0, 0) is a painted roof with a darkwood equivalent, so it is green. The corner at
            // (2, 2) has none, so it is red.
            Assert.Equal("green", Glow(0f, 0f));
            Assert.Equal("red", Glow(2f, 2f));
            // Empty hint texts between entries show up as the bare " | " separators.
            Assert.Contains("3 piece(s)   Brush 2 m | | | 6 | 3", HintText());

            // A smaller brush on the first piece erases it alone; the size is saved a second later.
            play.Do("wheel -1", "wheel -1", "wheel -1", "aim 0 3 0", "hold Remove", "frames 2", "release Remove", "wait 1.2");
            Assert.Equal(2, RooferController.BuildData().Pieces.Count);
            // Once it is erased, the first roof glows yellow rather than green.
            Assert.Equal("yellow", Glow(0f, 0f));
            Assert.Contains("BrushRadius = 0.5", File.ReadAllText(Path.Combine(Play.ConfigFolder, Plugin.Guid + ".cfg")));

            // Backspace is the default CancelKey. It clears the whole selection and removes every
            // highlight.
            play.Do("press Backspace");
            Assert.Equal("Selection cleared.", Play.Last);
            Assert.Empty(RooferController.BuildData().Pieces);
            Assert.Equal(string.Empty, Glow(2f, 0f));
            // Three notches up undo the resize, so the brush size is back where it began.
            play.Do("wheel 1", "wheel 1", "wheel 1");
            play.NoErrors();
        }

        [Fact]
        public void ValidatingPlacesAChestSizedToTheMaterials()
        {
            Play play = new Play(Play.Roofer("darkwood_roof")).Do(Roof).Do(PaintRow).Do("press BuildMenu");
            // Validation does not open the menu; it asks for the chest.
            Assert.Equal("Place the Ritual Chest near the roof.", Play.Last);

            play.Do("aim 0 0 6", "press Attack");
            Assert.Equal("Fill the chest, then use a Thunder Rune on it.", Play.Last);
            RitualChest chest = Play.Chest();
            Assert.Equal("darkwood_roof", chest.Target);
            // The chest records only the three painted wood roofs, not the corner.
            Assert.Equal(new[] { "wood_roof" }, chest.Pieces.Select(p => p.Prefab).Distinct());
            Assert.Equal(3, chest.Pieces.Count);
            // Three pieces at 2 Fine wood and 1 Tar each give 6 and 3.
            Assert.Equal(6, chest.Required["FineWood"]);
            Assert.Equal(3, chest.Required["Tar"]);
            Inventory inventory = chest.Container.GetInventory();
            // With stacks of 50, the 6 Fine wood and 3 Tar fill one slot each, so the two slots
            // make a 2 × 1 grid.
            Assert.Equal((2, 1), (inventory.GetWidth(), inventory.GetHeight()));
            play.NoErrors();
        }

        [Fact]
        public void ChestTakesOnlyWhatIsStillNeeded()
        {
            // Dropping 30 Fine wood into the chest moves only the 6 still needed, and 24 stay with
            // the player.
            Play play = ChestPlaced().Do("give FineWood 30", "give Tar 10", "give Wood 5", "open", "drop FineWood 0 0");
            Inventory chest = Play.Chest().Container.GetInventory();
            Assert.Equal(6, chest.CountItems("$item_finewood"));
            Assert.Equal(24, Play.Me.GetInventory().CountItems("$item_finewood"));

            play.Do("put FineWood");
            Assert.Equal("The chest already has enough Fine wood.", Play.Last);
            play.Do("put Wood");
            Assert.Equal("Only the resources needed for the ritual go in this chest.", Play.Last);
            // After one Tar is put in, stackall adds only the two still missing, leaving 7 of 10.
            play.Do("put Tar 1", "stackall");
            Assert.Equal(3, chest.CountItems("$item_tar"));
            Assert.Equal(7, Play.Me.GetInventory().CountItems("$item_tar"));
            play.Do("close");
            Assert.Contains("Ready!", Play.Chest().Container.GetHoverText());
            play.NoErrors();
        }

        [Fact]
        public void RuneRebuildsTheRoofAndTheChestVanishesOnceEmptied()
        {
            // One of the two runes is used.
            Play play = ChestFilled().Do("use EasyRoofing_ThunderRune");
            Assert.Equal(1, Play.Me.GetInventory().CountItems("Thunder Rune"));
            Assert.Contains("[effect] fx_thunder_rumble", play.Out.ToString());
            // The first chat text appears at once. The strike and the second text follow after the
            // 3.6 s wait.
            Assert.Contains("Thunder Rune: <color=#B6F09A>", Assert.Single(Chat.instance.m_npcTexts));

            play.Do("wait 3.6");
            // The strike lands above the middle roof at (2, 0).
            Assert.Contains("[lightning] strike at (2.0, 3.1, 0.0)", play.Out.ToString());
            Assert.Equal(2, Chat.instance.m_npcTexts.Count);
            play.Do("wait 1");
            // The three painted roofs become darkwood, and the unpainted corner stays wood.
            Assert.Equal(new[] { "darkwood_roof 0", "darkwood_roof 2", "darkwood_roof 4" }, Play.Pieces("darkwood_roof"));
            Assert.Equal(new[] { "wood_roof_icorner 2" }, Play.Pieces("wood_roof"));
            Assert.Equal("3 piece(s) transformed!", Play.Last);
            RitualChest chest = Play.Chest();
            // The chest is left holding 6 Wood, which is 3 replaced pieces × 2 Wood each.
            Assert.Equal("6 $item_wood", string.Join(", ", chest.Container.GetInventory().GetAllItems().Select(i => i.m_stack + " " + i.m_shared.m_name)));
            Assert.Contains("Ritual complete", chest.Container.GetHoverText());
            play.Do("use EasyRoofing_ThunderRune");
            // A rune on a finished chest only prints that nothing happens.
            Assert.EndsWith("(nothing happens)" + System.Environment.NewLine, play.Out.ToString());

            play.Do("take Wood", "wait 2");
            // Unity's == null is true for a destroyed object, so emptying the chest removes it
            // within two seconds.
            Assert.True(chest == null);
            play.NoErrors();
        }

        [Fact]
        public void TextsFollowTheLanguageAndTheEditedFiles()
        {
            string english = Path.Combine(Play.ConfigFolder, "EasyRoofing", "Languages", "English.txt");
            try
            {
                new Play("language French").Do(Play.Roofer("darkwood_roof"));
                Assert.Equal("Nouveau toit : Toit en bois sombre", Play.Last);
                Play play = new Play("language German");
                // With German chosen, Lang.Get returns the English template with its placeholder
                // unfilled.
                Assert.Equal("New roof: {0}", Lang.Get("target_set"));

                // Edited and broken lines win, a deleted key comes back at the next start.
                string[] lines = File.ReadAllLines(english).Where(l => !l.StartsWith("cancelled =")).ToArray();
                File.WriteAllLines(english, lines.Concat(new[] { "target_set = Chosen: {0}", "limit_reached = Limit {0} {1}" }));
                // EnsureFiles puts the deleted cancelled key back into the file.
                Lang.EnsureFiles();
                play.Do("language English").Do(Play.Roofer("wood_roof"));
                Assert.Equal("Chosen: Wood roof", Play.Last);
                // A template that asks for more arguments than given comes back as its raw text.
                Assert.Equal("Limit {0} {1}", Lang.Format("limit_reached", 5));
                Assert.Contains("cancelled = Selection cleared.", File.ReadAllText(english));
            }
            finally
            {
                // Cleanup rebuilds the English file and switches to French and back, so later
                // tests read the default texts.
                File.Delete(english);
                Lang.EnsureFiles();
                Localization.instance.SetLanguage("French");
                Lang.Get("cancelled");
                Localization.instance.SetLanguage("English");
            }
        }

        private static ItemDrop.ItemData.SharedData Shared(GameObject item)
        {
            return item.GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        internal static GameObject Hints()
        {
            // Single() demands exactly one hints panel among all loaded objects.
            return Resources.FindObjectsOfTypeAll<RectTransform>().Single(r => r.name == "EasyRoofingHints").gameObject;
        }

        internal static string HintText()
        {
            // Only active texts count, joined with " | ".
            return string.Join(" | ", Hints().GetComponentsInChildren<TMP_Text>(false).Select(t => t.text));
        }

        private static string[] MenuTexts()
        {
            GameObject menu = Resources.FindObjectsOfTypeAll<RectTransform>().Single(r => r.name == "EasyRoofingMenu").gameObject;
            return menu.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text).ToArray();
        }

        private static bool Chosen(string card)
        {
            // activeInHierarchy skips inactive copies, leaving only the card shown in the menu.
            Button button = Resources.FindObjectsOfTypeAll<Button>().Single(b => b.name == card && b.gameObject.activeInHierarchy);
            return button.GetComponent<Outline>().effectColor == UiKit.Gold;
        }

        /// <summary>
        /// The highlight on the piece at (x, 3, z), named by its hue; empty when it has none.
        /// </summary>
        internal static string Glow(float x, float z)
        {
            // Only active pieces at exactly this position count; a second match would make
            // Single() throw.
            Piece piece = Resources.FindObjectsOfTypeAll<Piece>().Single(p => p.gameObject.activeInHierarchy &&
                p.transform.position == new Vector3(x, 3f, z));
            Renderer renderer = piece.GetComponentInChildren<Renderer>(false);
            // A renderer with no property block has no highlight.
            if (!renderer.HasPropertyBlock())
            {
                return string.Empty;
            }
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            Color glow = block.GetColor(Shader.PropertyToID("_EmissionColor"));
            // For example, emission (0.2, 0.8, 0) is green because 0.8 > 0.3, (1, 0.2, 0) is red
            // because 0.2 < 0.4, and (1, 1, 0) is yellow.
            return glow.g > glow.r * 1.5f ? "green" : glow.g < glow.r * 0.4f ? "red" : "yellow";
        }
    }
}
