/*
 * Harmony patches that tie the roofing features into the game: item and prefab registration, RPC
 * registration and a controller reset when the network object wakes, and refreshing the roofer
 * mode when equipment or the inventory screen changes. While the controller suppresses building,
 * the game's own placement, ghost and build HUD are skipped, and while the roof menu is open
 * player input and the game menu are held off and the cursor is freed. For containers carrying a
 * RitualChest, the patches route rune use to the ritual, keep the chest's hover text and content
 * state current, and let in only what the ritual still requires.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EasyRoofing;

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDBAwakePatch
{
  private static void Postfix(ObjectDB __instance)
  {
    RooferItems.RegisterInObjectDB(__instance);
  }
}

/// <summary>
/// Registration runs after both Awake and CopyOtherDB, so RegisterInObjectDB may be called more
/// than once for a database.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class ObjectDBCopyOtherDBPatch
{
  private static void Postfix(ObjectDB __instance)
  {
    RooferItems.RegisterInObjectDB(__instance);
  }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneAwakePatch
{
  private static void Postfix(ZNetScene __instance)
  {
    RooferItems.RegisterInZNetScene(__instance);
  }
}

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNetAwakePatch
{
  private static void Postfix()
  {
    // The RPC is registered first, then the controller is deactivated and reset, so each new
    // network session starts without roofing state.
    Lightning.RegisterRpc();
    RooferController.Deactivate();
    RooferController.Reset();
  }
}

[HarmonyPatch]
internal static class EquipmentChangedPatch
{
  private static IEnumerable<MethodBase> TargetMethods()
  {
    string[] names = { "EquipItem", "UnequipItem", "UnequipAllItems", "SetupEquipment" };
    foreach (string name in names)
    {
      MethodBase method = AccessTools.Method(typeof(Humanoid), name);
      // Methods that cannot be found are left out, so the remaining targets are still patched.
      if (method != null) yield return method;
    }
    MethodBase spawned = AccessTools.Method(typeof(Player), "OnSpawned");
    if (spawned != null) yield return spawned;
  }

  private static void Postfix(Humanoid __instance)
  {
    // Only the local player's equipment changes matter to the controller.
    if (__instance == Player.m_localPlayer)
      RooferController.RefreshActive();
  }
}

[HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
internal static class PieceTableUpdateAvailablePatch
{
  private static void Postfix(PieceTable __instance)
  {
    // Acts only on the roofer's piece table and only when the chest piece is missing from its
    // available list.
    if (__instance == null || __instance != RooferItems.Table || RooferItems.ChestPrefab == null) return;
    Piece piece = RooferItems.ChestPrefab.GetComponent<Piece>();
    if (piece == null || __instance.m_availablePieces.Contains(piece)) return;

    __instance.m_enabledPieces.Add(piece);
    __instance.m_availablePieces.Add(piece);
    // The per-category list is private, so it is read through Traverse; the index check leaves the
    // piece out of it when the category has no list.
    List<List<Piece>> byCategory = Traverse.Create(__instance).Field("m_availablePiecesByCategory").GetValue<List<List<Piece>>>();
    int category = (int)piece.m_category;
    if (byCategory != null && category >= 0 && category < byCategory.Count && !byCategory[category].Contains(piece))
      byCategory[category].Add(piece);
  }
}

[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class PlayerUpdatePlacementPatch
{
  private static bool Prefix(Player __instance)
  {
    return !RooferController.SuppressVanillaBuild(__instance);
  }
}

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class PlayerUpdatePlacementGhostPatch
{
  private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
  private static readonly AccessTools.FieldRef<Player, GameObject> Marker = AccessTools.FieldRefAccess<Player, GameObject>("m_placementMarkerInstance");

  /// <summary>
  /// While building is suppressed, the skipped method would leave the ghost and marker in view, so
  /// they are hidden here.
  /// </summary>
  private static bool Prefix(Player __instance)
  {
    if (!RooferController.SuppressVanillaBuild(__instance)) return true;
    GameObject ghost = Ghost(__instance);
    if (ghost != null && ghost.activeSelf) ghost.SetActive(false);
    GameObject marker = Marker(__instance);
    if (marker != null && marker.activeSelf) marker.SetActive(false);
    return false;
  }
}

[HarmonyPatch(typeof(Hud), "UpdateBuild")]
internal static class HudUpdateBuildPatch
{
  private static bool Prefix(Hud __instance, Player player)
  {
    if (!RooferController.SuppressVanillaBuild(player)) return true;
    if (__instance.m_buildHud != null && __instance.m_buildHud.activeSelf) __instance.m_buildHud.SetActive(false);
    return false;
  }
}

[HarmonyPatch(typeof(Hud), "TogglePieceSelection")]
internal static class HudTogglePieceSelectionPatch
{
  private static bool Prefix()
  {
    // The piece selection cannot open while the controller is active.
    return !RooferController.Active;
  }
}

[HarmonyPatch(typeof(Player), "PlacePiece")]
internal static class PlayerPlacePiecePatch
{
  /// <summary>
  /// __state tells the postfix whether this placement carried the controller's data to the new
  /// chest.
  /// </summary>
  private static void Prefix(Player __instance, Piece piece, out bool __state)
  {
    __state = false;
    if (__instance != Player.m_localPlayer) return;
    if (!RooferItems.IsChestPiece(piece)) return;

    if (!RooferController.IsPlacingChest) return;

    // The data is passed through static fields that only live for this one PlacePiece call.
    RitualChest.Pending = RooferController.BuildData();
    RitualChest.PendingConsumed = false;
    __state = true;
  }

  private static void Postfix(bool __state)
  {
    if (!__state) return;
    bool consumed = RitualChest.PendingConsumed;
    // Cleared whether or not the placement used them, so a failed placement leaves no data for the
    // next chest.
    RitualChest.Pending = null;
    RitualChest.PendingConsumed = false;
    // The controller is told only when PendingConsumed was set during the placement.
    if (consumed) RooferController.OnChestPlaced();
  }
}

[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class InventoryGuiAwakePatch
{
  private static void Postfix()
  {
    RoofMenu.OnInventoryAwake();
  }
}

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class InventoryGuiHidePatch
{
  private static void Postfix()
  {
    if (Player.m_localPlayer != null) RooferController.RefreshActive();
  }
}

[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class InventoryGuiShowPatch
{
  private static void Prefix()
  {
    // Opening the inventory closes the roof menu first.
    RoofMenu.Close();
  }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class MouseCapturePatch
{
  private static void Postfix()
  {
    if (!RoofMenu.IsOpen) return;
    // Runs after the camera sets its capture, so the cursor stays free while the menu is open.
    ZCursor.LockState = CursorLockMode.None;
    ZCursor.Show();
  }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class PlayerControllerTakeInputPatch
{
  private static void Postfix(ref bool __result)
  {
    if (RoofMenu.IsOpen) __result = false;
  }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class PlayerTakeInputPatch
{
  private static void Postfix(ref bool __result)
  {
    if (RoofMenu.IsOpen) __result = false;
  }
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class MenuUpdatePatch
{
  private static bool Prefix()
  {
    // Escape or the pad's B button closes the roof menu instead of reaching the game menu.
    if (RoofMenu.IsOpen)
    {
      if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) RoofMenu.Close();
      return false;
    }
    // Also skipped on the frame the roof menu closed, so the same key press does not open the game
    // menu.
    return !RoofMenu.ClosedThisFrame;
  }
}

[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerAwakePatch
{
  private static void Prefix(Container __instance)
  {
    // Runs before Awake so the saved grid size is in place when the container builds its
    // inventory.
    RitualChest.ApplySavedSize(__instance);
  }
}

[HarmonyPatch(typeof(Container), "OnDestroyed")]
internal static class ContainerOnDestroyedPatch
{
  private static bool Prefix(Container __instance)
  {
    // The game's OnDestroyed handling never runs for a container carrying a RitualChest.
    return __instance.GetComponent<RitualChest>() == null;
  }
}

[HarmonyPatch]
internal static class ContainerChangedPatch
{
  private static IEnumerable<MethodBase> TargetMethods()
  {
    yield return AccessTools.Method(typeof(Container), "OnContainerChanged");
    yield return AccessTools.Method(typeof(Container), "SetInUse");
  }

  private static void Postfix(Container __instance)
  {
    // AnyLoaded skips the component lookup on every container while no ritual chest is loaded.
    if (!RitualChest.AnyLoaded) return;
    RitualChest ritual = __instance.GetComponent<RitualChest>();
    if (ritual != null) ritual.OnContentChanged();
  }
}

[HarmonyPatch(typeof(Container), "Load")]
internal static class ContainerLoadPatch
{
  private static void Postfix(Container __instance, bool __result)
  {
    // Only a load that returned true refreshes the ritual state.
    if (!__result || !RitualChest.AnyLoaded) return;
    RitualChest ritual = __instance.GetComponent<RitualChest>();
    if (ritual != null) ritual.OnContentChanged();
  }
}

[HarmonyPatch(typeof(Container), "GetHoverText")]
internal static class ContainerHoverTextPatch
{
  private static void Postfix(Container __instance, ref string __result)
  {
    if (!RitualChest.AnyLoaded) return;
    RitualChest ritual = __instance.GetComponent<RitualChest>();
    if (ritual != null) __result += ritual.HoverText();
  }
}

[HarmonyPatch(typeof(Container), "UseItem")]
internal static class ContainerUseItemPatch
{
  private static bool Prefix(Container __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
  {
    RitualChest ritual = __instance.GetComponent<RitualChest>();
    if (ritual == null || !RooferItems.IsRune(item)) return true;
    // A rune used on a ritual chest goes to the ritual; the game's own UseItem is skipped and
    // returns the ritual's answer.
    __result = Ritual.TryStart(ritual, user, item);
    return false;
  }
}

[HarmonyPatch(typeof(Inventory), "StackAll")]
internal static class InventoryStackAllPatch
{
  private static bool Prefix(Inventory __instance, Inventory fromInventory, ref int __result)
  {
    RitualChest ritual = RitualChest.Of(__instance);
    // Only a running ritual chest changes StackAll; otherwise the game's version runs.
    if (ritual == null || fromInventory == null || ritual.State != RitualChest.StateRunning) return true;

    // Iterates over a copy because items are removed from fromInventory during the loop.
    List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(fromInventory.GetAllItems());
    int moved = 0;
    foreach (ItemDrop.ItemData item in items)
    {
      int amount = ritual.Remaining(item);
      // Items with nothing remaining, or whose Remaining is int.MaxValue, stay where they are.
      if (amount <= 0 || amount == int.MaxValue) continue;
      // With 5 remaining and a stack of 20, a clone of 5 goes in and 5 are removed from the
      // source.
      int qty = Mathf.Min(amount, item.m_stack);
      ItemDrop.ItemData stash = item.Clone();
      stash.m_stack = qty;
      if (__instance.AddItem(stash))
      {
        fromInventory.RemoveItem(item, qty);
        moved += qty;
      }
    }
    Player player = Player.m_localPlayer;
    if (player != null)
      player.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
    // The count moved becomes StackAll's result.
    __result = moved;
    return false;
  }
}

[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class InventoryGridDropItemPatch
{
  private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
  {
    Inventory target = __instance.GetInventory();
    // The check applies whether the running ritual chest is the target or the source of the drop.
    RitualChest ritual = RitualChest.Of(target) ?? RitualChest.Of(fromInventory);
    if (ritual == null || ritual.State != RitualChest.StateRunning || item == null || target == null) return true;

    ItemDrop.ItemData occupant = target.GetItemAt(pos.x, pos.y);
    // Drops into an empty slot or onto the same item type are left to the game; a different
    // occupant would be swapped, so the drop is refused.
    if (occupant == null || occupant == item || occupant.m_shared.m_name == item.m_shared.m_name) return true;

    ChestFilter.Refuse(item, ritual);
    __result = false;
    return false;
  }
}

[HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
internal static class InventoryMoveItemToThisAmountPatch
{
  private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref int amount, ref bool __result)
  {
    RitualChest ritual = RitualChest.Of(__instance);
    if (ritual == null || item == null) return true;
    int left = ritual.Remaining(item);
    // int.MaxValue leaves the move to the game.
    if (left == int.MaxValue) return true;

    // Le jeu retire et rajoute l'objet avant d'appeler cette méthode. S'il n'y a plus
    // de place, il faut tout de suite l'y remettre, sinon il disparaît.
    bool back = fromInventory != null && !fromInventory.ContainsItem(item);
    // With 3 left and 10 asked: if the item was already taken out, the move is refused and the
    // item returned; otherwise the amount is cut to 3.
    if (left <= 0 || (back && left < amount))
    {
      if (back) fromInventory.AddItem(item);
      ChestFilter.Refuse(item, ritual);
      __result = false;
      return false;
    }

    if (amount > left) amount = left;
    return true;
  }
}

[HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
internal static class InventoryMoveItemToThisPatch
{
  private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
  {
    RitualChest ritual = RitualChest.Of(__instance);
    if (ritual == null || item == null) return true;
    int left = ritual.Remaining(item);
    // A full fit goes to the game when anything is left; Refuse returns false, so a refusal skips
    // the original.
    if (left == int.MaxValue || left >= item.m_stack) return left > 0 || ChestFilter.Refuse(item, ritual);
    if (left <= 0) return ChestFilter.Refuse(item, ritual);

    // Partial fit: with 4 left and a stack of 10, a clone of 4 is added and 4 are removed from the
    // source only if the add succeeded, leaving 6 behind.
    ItemDrop.ItemData move = item.Clone();
    move.m_stack = left;
    if (__instance.AddItem(move) && fromInventory != null) fromInventory.RemoveItem(item, left);
    return false;
  }
}
