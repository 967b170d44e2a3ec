using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EasyRoofing;

internal static class Lightning
{
  private static GameObject _template;
  private static bool _built;
  internal const string RpcName = "EasyRoofing_Rite";
  private static EffectList _rumble;
  private static bool _rumbleBuilt;
  private static float _incineratorDelayMin = 2.5f;
  private static float _incineratorDelayMax = 3.5f;
  internal const int LoreVariants = 3;

  internal static void RegisterRpc()
  {
    if (ZRoutedRpc.instance == null) return;
    ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnRiteRpc);
  }

  internal static float ThunderDelay()
  {
    // A positive configured delay wins. Otherwise the delay is drawn from the incinerator's effect
    // delay range, or from 2.5..3.5 until that prefab is found, then clamped to 1.5..8 seconds.
    if (Plugin.ThunderDelay.Value > 0) return Plugin.ThunderDelay.Value;
    FindIncinerator();
    return Mathf.Clamp(UnityEngine.Random.Range(_incineratorDelayMin, _incineratorDelayMax), 1.5f, 8f);
  }

  internal static void StartRite(ZNetView chest, Vector3 strike, float delay)
  {
    ZPackage pkg = new ZPackage();
    // An invalid or missing chest is sent as ZDOID.None. The rite still rumbles and strikes, but
    // Say skips the lore texts because no chest object is found.
    ZDOID id = chest != null && chest.IsValid() ? chest.GetZDO().m_uid : ZDOID.None;
    pkg.Write(id);
    pkg.Write(strike);
    pkg.Write(delay);
    // The integer overload of Random.Range excludes its upper bound, so with LoreVariants 3 both
    // picks fall in 1..3. They are drawn here, once, so every receiver shows the same keys.
    pkg.Write(UnityEngine.Random.Range(1, 1 + LoreVariants));
    pkg.Write(UnityEngine.Random.Range(1, 1 + LoreVariants));
    if (ZRoutedRpc.instance != null)
    {
      // Routed to every peer, so each client runs the rite itself and all show the same lore lines
      // and timing.
      ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
    }
    else
    {
      // Without a routed RPC instance the rite only plays locally, through the same handler, so
      // the package layout stays the same; it is read from its start, as a routed copy is.
      OnRiteRpc(0, new ZPackage(pkg.GetArray()));
    }
  }

  private static void OnRiteRpc(long sender, ZPackage pkg)
  {
    try
    {
      ZDOID id = pkg.ReadZDOID();
      Vector3 strike = pkg.ReadVector3();
      float delay = pkg.ReadSingle();
      int wake = pkg.ReadInt();
      int line = pkg.ReadInt();
      Plugin.Instance.StartCoroutine(Rite(id, strike, delay, wake, line));
    }
    catch (Exception ex)
    {
      Plugin.Log.LogWarning("Rituel (réseau) : " + ex.Message);
    }
  }

  private static IEnumerator Rite(ZDOID chestId, Vector3 strike, float delay, int wake, int line)
  {
    GameObject chest = chestId != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chestId) : null;

    Rumble(strike);
    Say(chest, "lore_wake_" + wake, delay + 0.5f);
    // The delay is split 55/45 so the bolt lands exactly at the delay. With a delay of 3 the
    // strike line appears at 1.65s, the bolt falls at 3.0s, and the wake line stays until 3.5s.
    yield return new WaitForSeconds(delay * 0.55f);

    // The strike line outlasts the bolt by 3 seconds.
    Say(chest, "lore_strike_" + line, (delay * 0.45f) + 3.0f);
    yield return new WaitForSeconds(delay * 0.45f);

    Spawn(strike);
  }

  private static void Say(GameObject chest, string key, float duration)
  {
    if (!Plugin.LoreTexts.Value || chest == null || Chat.instance == null) return;
    try
    {
      Chat.instance.SetNpcText(chest, Vector3.up * 1.9f, 40f, duration, Lang.Get("lore_topic"), "<color=#B6F09A>" + Lang.Get(key) + "</color>", true);
    }
    catch (Exception ex)
    {
      Plugin.Debug("Texte de la rune : " + ex.Message);
    }
  }

  private static void Rumble(Vector3 position)
  {
    try
    {
      FindIncinerator();
      if (_rumble != null)
        _rumble.Create(position, Quaternion.identity, null, 1f);
    }
    catch (Exception ex)
    {
      Plugin.Log.LogWarning("Tonnerre : " + ex.Message);
    }
  }

  private static Incinerator _incinerator;

  private static Incinerator FindIncinerator()
  {
    // When the scene is absent, nothing is cached and a later call tries again. A failed search
    // also leaves the cache empty, so the prefab scan repeats on the next call.
    if (_incinerator != null || ZNetScene.instance == null) return _incinerator;
    GameObject ash = ZNetScene.instance.GetPrefab("incinerator");
    _incinerator = ash != null ? ash.GetComponent<Incinerator>() : null;
    if (_incinerator == null)
    {
      foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
      {
        if (prefab == null) continue;
        _incinerator = prefab.GetComponent<Incinerator>();
        if (_incinerator != null) break;
      }
    }
    if (_incinerator == null) return null;

    _incineratorDelayMin = _incinerator.m_effectDelayMin;
    // Max keeps the upper bound no lower than the lower one, so ThunderDelay never draws from an
    // inverted range.
    _incineratorDelayMax = Mathf.Max(_incinerator.m_effectDelayMin, _incinerator.m_effectDelayMax);
    if (!_rumbleBuilt)
    {
      // The flag is set first, so the rumble is built at most once, even when BuildRumble returns
      // null.
      _rumbleBuilt = true;
      _rumble = BuildRumble(_incinerator.m_leverEffects);
    }
    return _incinerator;
  }

  private static EffectList BuildRumble(EffectList lever)
  {
    if (lever == null || lever.m_effectPrefabs == null) return null;
    var list = new List<EffectList.EffectData>();
    StringBuilder dump = new StringBuilder();
    foreach (EffectList.EffectData data in lever.m_effectPrefabs)
    {
      if (data == null || data.m_prefab == null || !data.m_enabled) continue;
      string n = data.m_prefab.name.ToLowerInvariant();
      // Lever-named effects are dropped unless their name also mentions thunder, rumble or storm.
      bool loerver = n.Contains("lever") && !n.Contains("thunder") && !n.Contains("rumble") && !n.Contains("storm");
      dump.Append(data.m_prefab.name).Append(loerver ? " (retiré) " : " ");
      if (loerver) continue;

      // Copies are detached from any parent and child transform, because Rumble creates them with
      // no parent at an arbitrary position.
      EffectList.EffectData copy = new EffectList.EffectData();
      copy.m_prefab = data.m_prefab;
      copy.m_enabled = true;
      copy.m_variant = data.m_variant;
      copy.m_attach = false;
      copy.m_follow = false;
      copy.m_inheritParentRotation = false;
      copy.m_inheritParentScale = false;
      copy.m_randomRotation = data.m_randomRotation;
      copy.m_scale = data.m_scale;
      copy.m_childTransform = string.Empty;
      list.Add(copy);
    }
    Plugin.Debug("Tonnerre de l'oblitérateur : " + dump);
    // If every effect was filtered out, the full lever list is played instead of silence.
    if (list.Count == 0) return lever;
    return new EffectList { m_effectPrefabs = list.ToArray() };
  }

  internal static void Spawn(Vector3 position)
  {
    try
    {
      if (!_built) Build();
      if (_template != null)
      {
        GameObject bolt = UnityEngine.Object.Instantiate(_template, position, Quaternion.identity);
        bolt.SetActive(true);
        UnityEngine.Object.Destroy(bolt, 8f);
        return;
      }
    }
    catch (Exception ex)
    {
      Plugin.Log.LogWarning("Éclair : " + ex.Message);
    }
    FallbackBolt.Create(position);
  }

  private static void Build()
  {
    // This is marked first so a failed build is not retried on every strike. Spawn then always
    // uses the fallback bolt.
    _built = true;
    if (ZNetScene.instance == null) return;
    Incinerator ash = FindIncinerator();
    if (ash == null || ash.m_lightingAOEs == null)
    {
      Plugin.Log.LogWarning("Éclair de l'oblitérateur introuvable : éclair de secours utilisé.");
      return;
    }

    GameObject mold = new GameObject("EasyRoofing_BoltTemplate");
    // The holder is inactive, so the instantiated copy is not active in the hierarchy and its
    // scripts do not wake before Strip removes them. Spawn activates each clone.
    mold.SetActive(false);
    UnityEngine.Object.DontDestroyOnLoad(mold);

    GameObject copy = UnityEngine.Object.Instantiate(ash.m_lightingAOEs, mold.transform, false);
    copy.name = "Bolt";
    copy.transform.localPosition = Vector3.zero;
    copy.transform.localRotation = Quaternion.identity;
    copy.SetActive(true);
    if (Plugin.FullLogs) Dump(copy.transform, 0);

    // The impact point must be measured before Strip, because Strip destroys the Aoe components it
    // is averaged from.
    Vector3 impact;
    if (!AveragePosition(copy.transform, typeof(Aoe), out impact) && !AveragePosition(copy.transform, typeof(ParticleSystem), out impact))
      impact = Vector3.zero;

    int removed = Strip(copy.transform);
    // The copy is shifted so its impact point sits at the template origin. An impact at (0, 30, 2)
    // puts the copy at (0, -30, -2), and Spawn's position then marks the impact point.
    copy.transform.localPosition = new Vector3(-impact.x, -impact.y, -impact.z);
    _template = mold;
    Plugin.Debug("Éclair prêt : " + removed + " composant(s) retiré(s), impact d'origine " + impact);
  }
  private static int Strip(Transform root)
  {
    int removed = 0;
    // Several passes let a component that a dependent blocked be removed once that dependent has
    // gone in an earlier pass. A failed destroy is ignored.
    for (int pass = 0; pass < 3; pass++)
    {
      foreach (Component component in root.GetComponentsInChildren<Component>(true))
      {
        // A Transform cannot be removed from its GameObject, so it is always skipped.
        if (component == null || component is Transform || !IsUnsafe(component)) continue;
        try
        {
          UnityEngine.Object.DestroyImmediate(component);
          removed++;
        }
        catch (Exception)
        {
        }
      }
    }
    return removed;
  }

  private static readonly HashSet<string> KeepScripts = new HashSet<string>
  {
    "ZSFX", "LightFlicker", "LightLod", "EffectFade", "Billboard", "AnimationEffect", "LineConnect", "LightningBolt", "ParticleDecal", "CamShaker"
  };

  private static bool IsUnsafe(Component c)
  {
    // Physics and network components are always removed, so the copy neither collides nor
    // registers as a networked object.
    if (c is Collider || c is Rigidbody || c is Joint || c is ZNetView || c is ZSyncTransform) return true;
    MonoBehaviour script = c as MonoBehaviour;
    if (script == null) return false;
    Type type = script.GetType();
    if (type == typeof(Aoe)) return true;
    // Listed visual scripts stay only when they hold no HitData or DamageTypes field. Any other
    // script outside the UnityEngine namespaces is removed, while Unity's own renderers, lights
    // and particles are kept.
    if (KeepScripts.Contains(type.Name) && !CarriesDamage(type)) return false;
    return !(type.Namespace ?? string.Empty).StartsWith("UnityEngine");
  }

  private static bool CarriesDamage(Type type)
  {
    // Only fields declared on this type or public inherited ones are seen. Private fields of base
    // types are not checked.
    FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    foreach (FieldInfo field in fields)
    {
      if (field.FieldType == typeof(HitData) || field.FieldType == typeof(HitData.DamageTypes)) return true;
    }
    return false;
  }

  private static bool AveragePosition(Transform root, Type component, out Vector3 average)
  {
    average = Vector3.zero;
    int count = 0;
    foreach (Component c in root.GetComponentsInChildren(component, true))
    {
      if (c == null) continue;
      // Positions are taken relative to root, so the average is in the copy's local space.
      average += root.InverseTransformPoint(c.transform.position);
      count++;
    }
    if (count == 0) return false;
    average /= count;
    return true;
  }

  private static void Dump(Transform t, int depth)
  {
    StringBuilder sb = new StringBuilder();
    sb.Append(' ', depth * 2).Append(t.name).Append(" @").Append(t.localPosition).Append(" [");
    foreach (Component c in t.GetComponents<Component>())
    {
      if (c == null || c is Transform) continue;
      sb.Append(c.GetType().Name).Append(' ');
    }
    sb.Append(']');
    Plugin.Log.LogInfo("[Éclair] " + sb);
    for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1);
  }
}

internal sealed class FallbackBolt : MonoBehaviour
{
  private const float Life = 0.5f;

  private LineRenderer _line;
  private Light _light;
  private float _start;

  internal static void Create(Vector3 position)
  {
    GameObject holder = new GameObject("EasyRoofing_FallbackBolt");
    holder.transform.position = position;
    FallbackBolt bolt = holder.AddComponent<FallbackBolt>();
    bolt.Setup(position);
    // The holder outlives Life by 0.1s, so Update has faded light and line to zero before it goes.
    UnityEngine.Object.Destroy(holder, Life + 0.1f);
  }

  private void Setup(Vector3 position)
  {
    _start = Time.time;
    _line = gameObject.AddComponent<LineRenderer>();
    Shader shader = Shader.Find("Sprites/Default");
    if (shader != null)
      _line.material = new Material(shader);
    _line.startColor = _line.endColor = new Color(0.75f, 0.95f, 1f, 1f);
    _line.startWidth = 0.35f;
    _line.endWidth = 0.15f;

    // 14 segments give 15 points, running from 45 units above down to the strike point. Only inner
    // points are jittered by up to 1.2 sideways, so both ends stay exact.
    int segments = 14;
    _line.positionCount = segments + 1;
    Vector3 top = position + Vector3.up * 45f;
    for (int i = 0; i <= segments; i++)
    {
      float t = i / (float)segments;
      Vector3 point = Vector3.Lerp(top, position, t);
      if (i > 0 && i < segments)
        point += new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f));
      _line.SetPosition(i, point);
    }

    _light = gameObject.AddComponent<Light>();
    _light.type = LightType.Point;
    _light.color = new Color(0.7f, 0.9f, 1f);
    _light.range = 35f;
    _light.intensity = 6f;
  }

  private void Update()
  {
    // life runs from 1 down to 0 over Life seconds. After that, the clamp holds it at 0.
    float life = 1f - Mathf.Clamp01((Time.time - _start) / Life);
    if (_light != null) _light.intensity = 6f * life;
    if (_line != null) _line.startColor = _line.endColor = new Color(0.75f, 0.95f, 1f, life);
  }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDBAwakePatch
{
  private static void Postfix(ObjectDB __instance)
  {
    RooferItems.RegisterInObjectDB(__instance);
  }
}

/// <summary>
/// Registration runs after both Awake and CopyOtherDB, so the items exist whichever of them fills
/// this database.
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
    Lightning.RegisterRpc();
    // Each network session starts with the roofer inactive and its state reset.
    RooferController.Deactivate();
    RooferController.Reset();
  }
}

[HarmonyPatch]
internal static class EquipmentChangedPatch
{
  private static IEnumerable<MethodBase> TargetMethods()
  {
    // Methods that cannot be found are simply not patched.
    string[] names = { "EquipItem", "UnequipItem", "UnequipAllItems", "SetupEquipment" };
    foreach (string name in names)
    {
      MethodBase method = AccessTools.Method(typeof(Humanoid), name);
      if (method != null) yield return method;
    }
    MethodBase spawned = AccessTools.Method(typeof(Player), "OnSpawned");
    if (spawned != null) yield return spawned;
  }

  private static void Postfix(Humanoid __instance)
  {
    if (__instance == Player.m_localPlayer)
      RooferController.RefreshActive();
  }
}

[HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
internal static class PieceTableUpdateAvailablePatch
{
  private static void Postfix(PieceTable __instance)
  {
    // UpdateAvailable rebuilds the lists from the player's known recipes, so the chest is re-added
    // after every rebuild, also to its category list, which has no public accessor.
    if (__instance == null || __instance != RooferItems.Table || RooferItems.ChestPrefab == null) return;
    Piece piece = RooferItems.ChestPrefab.GetComponent<Piece>();
    if (piece == null || __instance.m_availablePieces.Contains(piece)) return;

    __instance.m_enabledPieces.Add(piece);
    __instance.m_availablePieces.Add(piece);
    List<List<Piece>> byCategory = Traverse.Create(__instance).Field("m_availablePiecesByCategory").GetValue<List<List<Piece>>>();
    int category = (int)piece.m_category;
    // Only an in-range category index is used, so a category the table has no list for is never
    // indexed.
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
  /// The original, which would hide the ghost and marker, is skipped, so they are hidden here
  /// instead.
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
    return !RooferController.Active;
  }
}

[HarmonyPatch(typeof(Player), "PlacePiece")]
internal static class PlayerPlacePiecePatch
{
  private static void Prefix(Player __instance, Piece piece, out bool __state)
  {
    __state = false;
    if (__instance != Player.m_localPlayer) return;
    if (!RooferItems.IsChestPiece(piece)) return;

    // Pending is only set when the controller is placing the chest. Other placements of the chest
    // piece get no roof data.
    if (!RooferController.IsPlacingChest) return;

    RitualChest.Pending = RooferController.BuildData();
    RitualChest.PendingConsumed = false;
    __state = true;
  }

  private static void Postfix(bool __state)
  {
    // Pending is cleared whether or not placement succeeded, so a later chest cannot pick up stale
    // data. OnChestPlaced runs only if the data was consumed during this placement.
    if (!__state) return;
    bool consumed = RitualChest.PendingConsumed;
    RitualChest.Pending = null;
    RitualChest.PendingConsumed = false;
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
    RoofMenu.Close();
  }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class MouseCapturePatch
{
  private static void Postfix()
  {
    if (!RoofMenu.IsOpen) return;
    // This runs after the camera's own capture, so the cursor stays free while the roof menu is
    // open.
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
    if (RoofMenu.IsOpen)
    {
      // Escape and the pad's B button close the roof menu and are swallowed. In the frame it
      // closed, the game menu is also skipped so the same press does not open it.
      if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) RoofMenu.Close();
      return false;
    }
    return !RoofMenu.ClosedThisFrame;
  }
}

[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerAwakePatch
{
  private static void Prefix(Container __instance)
  {
    // This runs before Awake, so the saved size is in place when the original sets the container
    // up.
    RitualChest.ApplySavedSize(__instance);
  }
}

[HarmonyPatch(typeof(Container), "OnDestroyed")]
internal static class ContainerOnDestroyedPatch
{
  private static bool Prefix(Container __instance)
  {
    // The original never runs for ritual chests.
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
    // AnyLoaded avoids a component lookup on every container while no ritual chest exists.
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
    // Only runes used on a ritual chest are diverted to start a rite. Everything else keeps the
    // original behaviour.
    if (ritual == null || !RooferItems.IsRune(item)) return true;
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
    if (ritual == null || fromInventory == null || ritual.State != RitualChest.StateRunning) return true;

    // The list is a copy because items are removed from the source while looping.
    List<ItemDrop.ItemData> moved = new List<ItemDrop.ItemData>(fromInventory.GetAllItems());
    int moving = 0;
    foreach (ItemDrop.ItemData item in moved)
    {
      int amount = ritual.Remaining(item);
      // Unlimited items (int.MaxValue) and items no longer needed are left in place. Stack-all
      // only moves what the rite still lacks.
      if (amount <= 0 || amount == int.MaxValue) continue;
      // A stack of 50 wood with 12 still needed moves 12 and leaves 38.
      int qty = Mathf.Min(amount, item.m_stack);
      ItemDrop.ItemData stash = item.Clone();
      stash.m_stack = qty;
      if (__instance.AddItem(stash))
      {
        fromInventory.RemoveItem(item, qty);
        moving += qty;
      }
    }
    Player player = Player.m_localPlayer;
    if (player != null)
      player.Message(MessageHud.MessageType.Center, moving > 0 ? "$msg_stackall " + moving : "$msg_stackall_none");
    __result = moving;
    return false;
  }
}

[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class InventoryGridDropItemPatch
{
  private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
  {
    Inventory target = __instance.GetInventory();
    RitualChest ritual = RitualChest.Of(target) ?? RitualChest.Of(fromInventory);
    if (ritual == null || ritual.State != RitualChest.StateRunning || item == null || target == null) return true;

    ItemDrop.ItemData dropped = target.GetItemAt(pos.x, pos.y);
    // An empty slot or a same-name stack passes. Dropping onto a different item would swap the
    // two, so that is refused while a rite runs, in either direction.
    if (dropped == null || dropped == item || dropped.m_shared.m_name == item.m_shared.m_name) return true;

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
    // int.MaxValue marks an item without a limit, so the move passes unchanged.
    if (left == int.MaxValue) return true;

    // Le jeu retire et rajoute l'objet avant d'appeler cette méthode. S'il n'y a plus
    // de place, il faut tout de suite l'y remettre, sinon il disparaît.
    bool back = fromInventory != null && !fromInventory.ContainsItem(item);
    // An item already taken out of the source cannot be moved in part, so it is refused whole when
    // it does not fit.
    if (left <= 0 || (back && left < amount))
    {
      if (back) fromInventory.AddItem(item);
      ChestFilter.Refuse(item, ritual);
      __result = false;
      return false;
    }

    // When the source still holds the item, the amount is cut to what is needed. A request of 20
    // with 5 needed moves 5.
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
    // An unlimited item, or a stack that fits entirely, takes the original path.
    if (left == int.MaxValue || left >= item.m_stack) return left > 0 || ChestFilter.Refuse(item, ritual);
    if (left <= 0) return ChestFilter.Refuse(item, ritual);

    // A partial stack is moved by hand: with 30 held and 8 needed, 8 go in and 22 stay. The
    // original is then skipped.
    ItemDrop.ItemData move = item.Clone();
    move.m_stack = left;
    if (__instance.AddItem(move) && fromInventory != null) fromInventory.RemoveItem(item, left);
    return false;
  }
}
