/*
 * Plays a text script against the plugin. Start loads the plugin assembly through the chainloader,
 * builds the world and steps one frame. Each Do line is then split into words, and the first word
 * picks a player, input, inventory or printout call. Most actions end with one 1/30 s frame step.
 * Chest actions use the open container, or else the one hit by a ray cast down from the camera.
 * Printouts find the plugin's menu and hint roots by object name. A missing word, a bad number or
 * an absent item throws from the helpers rather than being reported.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The game's part around the plugin: the loader starts it, the stand-in world is built, then
    /// host actions are played one a line. The player sees centre messages and the lines over the
    /// chest as they come (the stand-ins print them); `show` prints the rest.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Frame length given to Engine.Step and Engine.Run, so `frames 30` advances one second of
        /// game time.
        /// </summary>
        private const float FrameTime = 1f / 30f;
        /// <summary>
        /// Names sent to ZInput as virtual buttons; any other name given to press or hold is parsed
        /// as a Unity KeyCode instead.
        /// </summary>
        private static readonly string[] Buttons = { "Attack", "Remove", "BuildMenu", "JoyButtonB" };

        private readonly TextWriter _out;

        private Host(TextWriter output)
        {
            _out = output;
        }

        /// <summary>
        /// Starts the plugin as the loader does (once per process), then builds the world.
        /// </summary>
        public static Host Start(TextWriter output)
        {
            // The plugin assembly must sit beside the running host. Chainloader starts each plugin
            // GUID only once per process, so a second Start reuses the plugin already loaded.
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "EasyRoofing.dll"));
            World.Build();
            // One frame after building, so the first scripted line meets a world that has already
            // stepped once.
            Engine.Step(FrameTime);
            return new Host(output);
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Plays one action line. Every action but show, frames and wait is followed by one frame.
        /// </summary>
        public void Do(string line)
        {
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps, so
            // "build  wood_roof 1 2 3 90" gives six words.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are script comments and cost no frame.
            if (a.Length == 0 || a[0].StartsWith("#"))
            {
                return;
            }
            switch (a[0])
            {
                case "build":
                    // build reads the prefab name, then x y z, then an optional yaw in degrees as
                    // the sixth word; with five words the yaw is 0.
                    Build(a[1], Vec(a, 2), a.Length > 5 ? F(a[5]) : 0f);
                    break;
                case "give":
                    // The count defaults to 1 when no third word is given.
                    Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(a[1]), Int(a, 2, 1));
                    break;
                case "equip":
                    Me.EquipItem(Held(Me.GetInventory(), a[1]));
                    break;
                case "unequip":
                    Me.UnequipItem(Me.GetRightItem());
                    break;
                case "aim":
                    Transform cam = GameCamera.instance.transform;
                    // Puts the camera 10 m above the point and pitches it 90° about x, so its
                    // forward is straight down; AimedChest later casts its ray from here.
                    cam.position = Vec(a, 1) + Vector3.up * 10f;
                    cam.rotation = Quaternion.Euler(90f, 0f, 0f);
                    break;
                case "press":
                    Press(a[1]);
                    // press holds for one frame and then releases, and the shared step after the
                    // switch adds a second frame, so the down state and the up state each get a
                    // frame.
                    Engine.Step(FrameTime);
                    Release(a[1]);
                    break;
                case "hold":
                    Press(a[1]);
                    break;
                case "release":
                    Release(a[1]);
                    break;
                case "wheel":
                    ZInput.Scroll(F(a[1]));
                    break;
                case "frames":
                    // frames n steps n frames, 1 when no count is given and none for 0 or less; it
                    // returns so no extra frame is added.
                    for (int i = Int(a, 1, 1); i > 0; i--)
                    {
                        Engine.Step(FrameTime);
                    }
                    return;
                case "wait":
                    // wait gives Engine.Run the seconds and the frame length, and also skips the
                    // shared extra frame.
                    Engine.Run(F(a[1]), FrameTime);
                    return;
                case "click":
                    Click(a[1]);
                    break;
                case "open":
                    InventoryGui.instance.Show(AimedChest());
                    break;
                case "close":
                    InventoryGui.instance.Hide();
                    break;
                case "put":
                    // With no amount, int.MaxValue is at least any stack size, so Move takes its
                    // whole-stack path.
                    Move(Me.GetInventory(), Chest(), a[1], Int(a, 2, int.MaxValue));
                    break;
                case "take":
                    Move(Chest(), Me.GetInventory(), a[1], Int(a, 2, int.MaxValue));
                    break;
                case "stackall":
                    Chest().StackAll(Me.GetInventory());
                    break;
                case "drop":
                    ItemDrop.ItemData dropped = Held(Me.GetInventory(), a[1]);
                    // The whole stack goes to the grid cell given by the third and fourth words,
                    // 0,0 when they are absent.
                    InventoryGui.instance.m_containerGrid.DropItem(Me.GetInventory(), dropped, dropped.m_stack,
                        new Vector2i(Int(a, 2, 0), Int(a, 3, 0)));
                    break;
                case "use":
                    if (!AimedChest().UseItem(Me, Held(Me.GetInventory(), a[1])))
                    {
                        _out.WriteLine("(nothing happens)");
                    }
                    break;
                case "trader":
                    Trader(a[1]);
                    break;
                case "globalkey":
                    ZoneSystem.instance.SetGlobalKey(a[1]);
                    break;
                case "language":
                    Localization.instance.SetLanguage(a[1]);
                    break;
                case "show":
                    Show(a[1]);
                    return;
                default:
                    // Unknown actions are printed and cost no frame.
                    _out.WriteLine("unknown action: " + a[0]);
                    return;
            }
            // The one shared frame for every action that leaves the switch with break.
            Engine.Step(FrameTime);
        }

        private static void Build(string prefab, Vector3 position, float yaw)
        {
            GameObject made = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.Euler(0f, yaw, 0f));
            made.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
        }

        private static void Press(string name)
        {
            if (Buttons.Contains(name))
            {
                ZInput.Press(name);
            }
            else
            {
                // Parsing ignores case, so "backspace" gives KeyCode.Backspace; a name that is not
                // a KeyCode throws ArgumentException.
                ZInput.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), name, true));
            }
        }

        private static void Release(string name)
        {
            if (Buttons.Contains(name))
            {
                ZInput.Release(name);
            }
        }

        /// <summary>
        /// The first stack of that item, by prefab name.
        /// </summary>
        private static ItemDrop.ItemData Held(Inventory inventory, string prefab)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Matches the drop prefab's object name; items with no drop prefab never match,
                // and the first match in GetAllItems order wins.
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
                {
                    return item;
                }
            }
            throw new ArgumentException("no " + prefab + " there");
        }

        /// <summary>
        /// A whole stack moves as the game's quick move does; a part goes into the first slot
        /// holding that item, or the first empty one.
        /// </summary>
        private static void Move(Inventory from, Inventory to, string prefab, int amount)
        {
            ItemDrop.ItemData item = Held(from, prefab);
            // An amount of at least the stack size moves the whole item, letting MoveItemToThis
            // choose the place; a smaller amount goes to the slot chosen below.
            if (amount >= item.m_stack)
            {
                to.MoveItemToThis(from, item);
                return;
            }
            // Slot gives (-1,-1) when the target holds none of the item and has no empty cell;
            // that pair is passed on unchanged.
            Vector2i slot = Slot(to, item);
            to.MoveItemToThis(from, item, amount, slot.x, slot.y);
        }

        /// <summary>
        /// Scans row by row. A cell holding an item with the same shared name returns at once, even
        /// when an empty cell came earlier. For example, with (1,0) empty and the same item at
        /// (0,1), the result is (0,1). With no match, the first empty cell wins.
        /// </summary>
        private static Vector2i Slot(Inventory inventory, ItemDrop.ItemData item)
        {
            Vector2i empty = new Vector2i(-1, -1);
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    ItemDrop.ItemData there = inventory.GetItemAt(x, y);
                    if (there != null && there.m_shared.m_name == item.m_shared.m_name)
                    {
                        return new Vector2i(x, y);
                    }
                    if (there == null && empty.x < 0)
                    {
                        empty = new Vector2i(x, y);
                    }
                }
            }
            return empty;
        }

        /// <summary>
        /// The container under the camera's aim.
        /// </summary>
        private static Container AimedChest()
        {
            Transform cam = GameCamera.instance.transform;
            RaycastHit hit;
            // The ray reaches at most 50 m and hits only the "piece" layer.
            if (Physics.Raycast(cam.position, cam.forward, out hit, 50f, LayerMask.GetMask("piece")))
            {
                // The collider may sit on a child of the chest, so the Container is looked for up
                // the parent chain.
                Container container = hit.collider.GetComponentInParent<Container>();
                if (container != null)
                {
                    return container;
                }
            }
            throw new InvalidOperationException("no chest aimed");
        }

        private static Inventory Chest()
        {
            // An open chest wins over the aim, so put, take and show chest work wherever the
            // camera points.
            Container open = InventoryGui.instance.m_currentContainer;
            return (open != null ? open : AimedChest()).GetInventory();
        }

        private static void Click(string name)
        {
            // Only active buttons are searched, and the first one whose object name matches gets
            // its click.
            foreach (Button button in Menu().GetComponentsInChildren<Button>(false))
            {
                if (button.name == name)
                {
                    button.onClick.Invoke();
                    return;
                }
            }
            throw new ArgumentException("no button " + name + " in the open window");
        }

        private static GameObject Menu()
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets, hence the
            // activeInHierarchy check; the first active root with that name is used.
            foreach (RectTransform rect in Resources.FindObjectsOfTypeAll<RectTransform>())
            {
                if (rect.name == "EasyRoofingMenu" && rect.gameObject.activeInHierarchy)
                {
                    return rect.gameObject;
                }
            }
            return null;
        }

        private void Trader(string name)
        {
            // Every active trader with that name is listed, so two such traders print two lists
            // and none prints nothing.
            foreach (Trader trader in Resources.FindObjectsOfTypeAll<Trader>())
            {
                if (trader.gameObject.activeInHierarchy && trader.name == name)
                {
                    foreach (Trader.TradeItem item in trader.GetAvailableItems())
                    {
                        _out.WriteLine("  " + Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name) +
                                       " x" + item.m_stack + ": " + item.m_price + " coins");
                    }
                }
            }
        }

        private void Show(string what)
        {
            switch (what)
            {
                case "pieces":
                    foreach (Piece piece in Resources.FindObjectsOfTypeAll<Piece>())
                    {
                        // Skips inactive pieces, which include the prefab assets
                        // FindObjectsOfTypeAll also returns.
                        if (piece.gameObject.activeInHierarchy)
                        {
                            _out.WriteLine("  " + Utils.GetPrefabName(piece.gameObject) + " " + piece.transform.position + Glow(piece));
                        }
                    }
                    break;
                case "chest":
                    Inventory chest = Chest();
                    _out.WriteLine("  grid " + chest.GetWidth() + "x" + chest.GetHeight() + ":" + Contents(chest));
                    break;
                case "hover":
                    _out.WriteLine(AimedChest().GetHoverText());
                    break;
                case "hints":
                    Texts("EasyRoofingHints");
                    break;
                case "menu":
                    GameObject menu = Menu();
                    if (menu == null)
                    {
                        _out.WriteLine("  (closed)");
                        break;
                    }
                    foreach (TMP_Text text in menu.GetComponentsInChildren<TMP_Text>(false))
                    {
                        Button card = text.GetComponentInParent<Button>();
                        // A chosen card is filled green.
                        bool chosen = card != null && card.GetComponent<Image>().color.g > card.GetComponent<Image>().color.r;
                        // UiKit.SetSelected's chosen fill (0.36, 0.5, 0.22) has green over red,
                        // while the plain fill (0.24, 0.18, 0.11) does not. Text outside any
                        // button prints with no card name, and line breaks print as " / ".
                        _out.WriteLine("  " + (card != null ? "[" + card.name + "] " : "") + text.text.Replace("\n", " / ") + (chosen ? "  (chosen)" : ""));
                    }
                    break;
                case "config":
                    // Prints every .cfg in the config folder, not only the plugin's own file.
                    foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
                    {
                        _out.WriteLine(File.ReadAllText(file));
                    }
                    break;
                default:
                    _out.WriteLine("show pieces | chest | hover | hints | menu | config");
                    break;
            }
        }

        private void Texts(string root)
        {
            foreach (RectTransform rect in Resources.FindObjectsOfTypeAll<RectTransform>())
            {
                if (rect.name == root && rect.gameObject.activeInHierarchy)
                {
                    // Joins the active texts under the first active root with that name;
                    // "(hidden)" means no active root was found.
                    _out.WriteLine("  " + string.Join(" | ", rect.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text)));
                    return;
                }
            }
            _out.WriteLine("  (hidden)");
        }

        /// <summary>
        /// The highlight the plugin put on a piece, named by its hue.
        /// </summary>
        private static string Glow(Piece piece)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Renderer renderer = piece.GetComponentInChildren<Renderer>(false);
            // A piece with no active renderer, or no property block on it, prints no glow.
            if (renderer == null || !renderer.HasPropertyBlock())
            {
                return string.Empty;
            }
            renderer.GetPropertyBlock(block);
            Color glow = block.GetColor(Shader.PropertyToID("_EmissionColor"));
            // The hue comes from emission green over red, with blue ignored. For (1, 1, 0) the
            // ratio is 1, giving yellow; for (1, 0.5, 0) it is 0.5, giving orange. Zero red counts
            // as 9, so black emission reads as green.
            float ratio = glow.r > 0f ? glow.g / glow.r : 9f;
            return ratio > 1.5f ? "  green" : ratio > 0.7f ? "  yellow" : ratio > 0.4f ? "  orange" : "  red";
        }

        private static string Contents(Inventory inventory)
        {
            string text = string.Empty;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                text += " " + item.m_stack + " " + Localization.instance.Localize(item.m_shared.m_name) + " " + item.m_gridPos + ";";
            }
            // Items are listed in GetAllItems order, each ending with ";"; no items prints "
            // empty".
            return text.Length > 0 ? text : " empty";
        }

        private static float F(string text)
        {
            // Invariant culture reads "0.5" with a decimal point, whatever the machine's locale.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static int Int(string[] a, int index, int fallback)
        {
            // The fallback is used only when the word is absent; a word that is present but not an
            // integer throws.
            return a.Length > index ? int.Parse(a[index], CultureInfo.InvariantCulture) : fallback;
        }

        private static Vector3 Vec(string[] a, int index)
        {
            // Reads three words starting at index; fewer than three words left throws
            // IndexOutOfRangeException.
            return new Vector3(F(a[index]), F(a[index + 1]), F(a[index + 2]));
        }
    }
}
